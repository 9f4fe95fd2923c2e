/*
 * Restyles the most recently found FastWind velocity mesh with a new legend. It seeds a settings
 * dialog from user strings on the mesh object's attributes, then applies the chosen legend to
 * copies of the mesh and attributes and writes both back. Last, it rebuilds the legend bar beside
 * the mesh and, in contour mode, the contours. A missing mesh returns Nothing, a cancelled dialog
 * returns Cancel, and every later failure prints a message and returns Failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using RhinoLbmPlugin.Visualization;

namespace RhinoLbmPlugin.Commands;

public sealed class FastWindLegendCommand : Command
{
    public override string EnglishName => "FastWindLegend";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The return value and both out values are checked, so a lookup that reports success with
        // a null object or mesh still stops the command.
        if (!VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out RhinoObject? sourceObject, out Mesh? sourceMesh)
            || sourceObject is null
            || sourceMesh is null)
        {
            RhinoApp.WriteLine("No FastWind velocity mesh found. Run FastWind first.");
            return Result.Nothing;
        }

        LegendOptions defaults = CreateDefaultOptions(sourceObject.Attributes);
        if (!LegendSettingsDialog.TryShow(doc, defaults, out LegendOptions options))
        {
            return Result.Cancel;
        }

        // All edits go to duplicates, so the document object stays as it was until Replace
        // succeeds.
        Mesh updatedMesh = sourceMesh.DuplicateMesh();
        ObjectAttributes updatedAttributes = sourceObject.Attributes.Duplicate();
        // Display speeds are attached to the copy before TryApplyLegend runs on it.
        EnsureVisualizationData(updatedAttributes, sourceMesh, updatedMesh);
        if (!VelocityMeshBuilder.TryApplyLegend(updatedMesh, updatedAttributes, options))
        {
            RhinoApp.WriteLine("FastWind legend data is missing or invalid.");
            return Result.Failure;
        }

        if (!doc.Objects.Replace(sourceObject.Id, updatedMesh))
        {
            RhinoApp.WriteLine("Failed to update the FastWind velocity mesh.");
            return Result.Failure;
        }

        // Replace keeps the object id, so the object is looked up again by id and ModifyAttributes
        // acts on the object the document now holds.
        RhinoObject? refreshedObject = doc.Objects.FindId(sourceObject.Id);
        if (refreshedObject is null)
        {
            RhinoApp.WriteLine("Failed to refresh the updated FastWind velocity mesh.");
            return Result.Failure;
        }

        if (!doc.Objects.ModifyAttributes(refreshedObject, updatedAttributes, quiet: true))
        {
            RhinoApp.WriteLine("Failed to update FastWind visualization metadata.");
            return Result.Failure;
        }

        // Old legend objects are deleted only after the mesh and its metadata were updated, and
        // before the new ones are built.
        VisualizationObjectLocator.DeleteLegendObjects(doc);

        BoundingBox bounds = GetLegendBounds(doc, refreshedObject);
        if (!bounds.IsValid)
        {
            RhinoApp.WriteLine("Failed to compute FastWind visualization bounds.");
            return Result.Failure;
        }

        // Legend size and placement scale with the bounds, with tolerance-based floors for tiny
        // meshes. Example: bounds 100 in X and 50 in Y, tolerance 0.001: height 41, width 41/18 ≈
        // 2.28, gap max(5.69, 4) ≈ 5.69, yOffset (50 − 41)/2 = 4.5, so the bar sits about 5.69
        // right of Max.X, centered in Y.
        double legendHeight = Math.Max((bounds.Max.Y - bounds.Min.Y) * 0.82, doc.ModelAbsoluteTolerance * 80.0);
        double legendWidth = Math.Max(legendHeight / 18.0, doc.ModelAbsoluteTolerance * 20.0);
        double gap = Math.Max(legendWidth * 2.5, Math.Max(bounds.Max.X - bounds.Min.X, doc.ModelAbsoluteTolerance * 100.0) * 0.04);
        double yOffset = Math.Max((bounds.Max.Y - bounds.Min.Y - legendHeight) * 0.5, 0.0);
        var origin = new Point3d(bounds.Max.X + gap, bounds.Min.Y + yOffset, bounds.Min.Z);

        LegendBuilder.Build(doc, origin, legendWidth, legendHeight, options);
        // Contours are built only in contour mode, from the updated copy; if this fails, the
        // legend bar is already in the document.
        if (options.DisplayMode == LegendDisplayMode.Contour
            && !LegendBuilder.BuildContours(doc, updatedMesh, updatedAttributes, options))
        {
            RhinoApp.WriteLine("Failed to generate FastWind contours.");
            return Result.Failure;
        }

        doc.Views.Redraw();
        RhinoApp.WriteLine("FastWind legend updated.");
        return Result.Success;
    }

    /// <summary>
    /// Returns the exact box of the replaced geometry, and the locator's visualization bounds only
    /// when that box is invalid.
    /// </summary>
    private static BoundingBox GetLegendBounds(RhinoDoc doc, RhinoObject updatedObject)
    {
        BoundingBox bounds = updatedObject.Geometry.GetBoundingBox(accurate: true);
        if (bounds.IsValid)
        {
            return bounds;
        }

        return VisualizationObjectLocator.GetVisualizationBounds(doc, updatedObject);
    }

    /// <summary>
    /// A null or empty speed array leaves the target mesh unchanged. Otherwise the cloned array
    /// keeps the new user data from sharing the returned array.
    /// </summary>
    private static void EnsureVisualizationData(
        ObjectAttributes attributes,
        Mesh sourceMesh,
        Mesh targetMesh)
    {
        double[] displaySpeeds = VelocityMeshBuilder.GetDisplaySpeeds(sourceMesh, attributes);
        if (displaySpeeds is null || displaySpeeds.Length == 0)
        {
            return;
        }

        targetMesh.UserData.Add(new VelocityVisualizationData((double[])displaySpeeds.Clone()));
    }

    private static LegendOptions CreateDefaultOptions(ObjectAttributes attributes)
    {
        var options = new LegendOptions
        {
            Title = ReadString(attributes, "LegendTitle", string.Empty),
            Unit = ReadString(attributes, "SpeedUnit", "m/s"),
            TickCount = ReadInt(attributes, "LegendTickCount", 5),
            SegmentCount = ReadInt(attributes, "LegendSegmentCount", 32),
            MinValue = ReadDouble(attributes, "SpeedMin", 0.0),
            MaxValue = ReadDouble(attributes, "SpeedMax", 1.0),
            DisplayMode = ReadDisplayMode(attributes),
        };

        // An empty or inverted stored range, such as 3 to 3, becomes 3 to 3 + 1e-12.
        if (options.MaxValue <= options.MinValue)
        {
            options.MaxValue = options.MinValue + 1e-12;
        }

        // The preset is replaced only when the stored name parses; otherwise the LegendOptions
        // default stays.
        if (ColorMap.TryParseDisplayName(attributes.GetUserString("ColorMap"), out ColorMapPreset preset))
        {
            options.ColorMapPreset = preset;
        }

        return options;
    }

    private static string ReadString(ObjectAttributes attributes, string key, string fallback)
    {
        string value = attributes.GetUserString(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static int ReadInt(ObjectAttributes attributes, string key, int fallback)
    {
        // Unparseable text or counts below 2 give the fallback; a stored "1" for ticks yields 5.
        return int.TryParse(attributes.GetUserString(key), out int value) && value >= 2
            ? value
            : fallback;
    }

    private static LegendDisplayMode ReadDisplayMode(ObjectAttributes attributes)
    {
        // Enum.TryParse is case-sensitive and also accepts numeric text; missing or unknown values
        // give FilledLegend.
        return Enum.TryParse(attributes.GetUserString("LegendDisplayMode"), out LegendDisplayMode value)
            ? value
            : LegendDisplayMode.FilledLegend;
    }

    private static double ReadDouble(ObjectAttributes attributes, string key, double fallback)
    {
        // Text such as "NaN" or "Infinity" parses but fails the finite check, so the fallback is
        // used.
        return double.TryParse(attributes.GetUserString(key), out double value)
            && RuntimeCompat.IsFinite(value)
            ? value
            : fallback;
    }
}
