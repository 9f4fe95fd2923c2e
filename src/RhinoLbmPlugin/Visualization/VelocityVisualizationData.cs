/*
 * Rhino user data that keeps the display speed array attached to an object, so the array follows
 * duplication and is saved in the 3dm file. Rhino identifies this user data class by its Guid when
 * reading a file back, so the Guid must not change.
 */
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;

namespace RhinoLbmPlugin.Visualization;

[Guid("B826AD6C-C2DB-4F55-B1F2-E95F92940B8E")]
public sealed class VelocityVisualizationData : UserData
{
    private double[] _displaySpeeds = Array.Empty<double>();

    public VelocityVisualizationData()
    {
    }

    public VelocityVisualizationData(double[] displaySpeeds)
    {
        _displaySpeeds = displaySpeeds ?? Array.Empty<double>();
    }

    public override string Description => "FastWind velocity visualization data";

    public double[] DisplaySpeeds => _displaySpeeds;

    /// <summary>
    /// Empty arrays are not written, so objects without speeds add nothing to the file.
    /// </summary>
    public override bool ShouldWrite => _displaySpeeds.Length > 0;

    protected override void OnDuplicate(UserData source)
    {
        if (source is VelocityVisualizationData typed)
        {
            // Cloned so the duplicate and the source do not share one array.
            _displaySpeeds = (double[])typed._displaySpeeds.Clone();
        }
    }

    /// <summary>
    /// Only format version 1 is read. Write emits the version int before the array, and Read must
    /// take them in the same order.
    /// </summary>
    protected override bool Read(BinaryArchiveReader archive)
    {
        var version = archive.ReadInt();
        if (version != 1)
        {
            return false;
        }

        _displaySpeeds = archive.ReadDoubleArray() ?? Array.Empty<double>();
        return true;
    }

    protected override bool Write(BinaryArchiveWriter archive)
    {
        archive.WriteInt(1);
        archive.WriteDoubleArray(_displaySpeeds);
        return true;
    }
}
