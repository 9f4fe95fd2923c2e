/*
 * Holds a colored velocity mesh together with the export dataset, result type label, speed range,
 * color preset and display speed array it was built from. The constructor stores the caller's
 * array itself, not a copy.
 */
using LbmCore.Export;
using LbmCore.Solver;
using Rhino.Geometry;

namespace RhinoLbmPlugin.Visualization;

public sealed class VelocityMeshBuildResult
{
    public VelocityMeshBuildResult(
        Mesh mesh,
        LbmExportDataset exportDataset,
        string resultType,
        double minSpeed,
        double maxSpeed,
        ColorMapPreset colorMapPreset,
        double[] displaySpeeds)
    {
        Mesh = mesh;
        ExportDataset = exportDataset;
        ResultType = resultType;
        MinSpeed = minSpeed;
        MaxSpeed = maxSpeed;
        ColorMapPreset = colorMapPreset;
        DisplaySpeeds = displaySpeeds;
    }

    public Mesh Mesh { get; }

    public LbmExportDataset ExportDataset { get; }

    public string ResultType { get; }

    public double MinSpeed { get; }

    public double MaxSpeed { get; }

    public ColorMapPreset ColorMapPreset { get; }

    public double[] DisplaySpeeds { get; }

    /// <summary>
    /// True only when the mesh has at least one vertex and one face and passes Rhino's validity
    /// check.
    /// </summary>
    public bool HasGeometry => Mesh.Vertices.Count > 0 && Mesh.Faces.Count > 0 && Mesh.IsValid;
}
