/*
 * Turns a solved 2D velocity field on a rectangular simulation grid into a colored mesh on a
 * plane, together with an export dataset of points and faces that carry speed and world velocity.
 * Create and CreateComposite work out the step and scale, then fill one mesh and three lists
 * through the uniform, smooth or composite layer builders. They then compute normals and return an
 * empty result if the mesh is invalid. In every builder the mesh vertex list, the export points
 * and the display speeds grow together, one entry per vertex, and export faces index into that
 * shared numbering. Cells at or above the hidden solid threshold are dropped, cells partly cut by
 * solid are clipped by contour booleans or a subcell mask, and speeds are averaged over a
 * fluid-weighted 3x3 neighborhood. Add stores the display speeds on the mesh and in its
 * attributes, so GetDisplaySpeeds and TryApplyLegend can recolor the mesh later without the solver
 * result.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using LbmCore.Export;
using LbmCore.Model;
using LbmCore.Solver;
using Vector3 = System.Numerics.Vector3;

namespace RhinoLbmPlugin.Visualization;

/// <summary>
/// Holds no state: the mesh and the output lists are passed down through every helper as shared
/// buffers that each helper appends to.
/// </summary>
public static class VelocityMeshBuilder
{
    /// <summary>
    /// A cell or block whose solid fraction is at or above this value draws nothing, so a cell 95%
    /// covered disappears while one at 94% is still drawn, clipped or blended.
    /// </summary>
    private const double HiddenSolidThreshold = 0.95;

    /// <summary>
    /// Keeps neighbor and vertex indices inside 0..N-1; for example Clamp(-1, 0, 9) returns 0 and
    /// Clamp(10, 0, 9) returns 9.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Builds the mesh and export data without touching any document; tolerance is used only by the
    /// contour intersection and boolean clipping steps.
    /// </summary>
    public static VelocityMeshBuildResult Create(
        SimulationGrid grid,
        Plane plane,
        LbmResult result,
        bool sampled,
        int sampleStep,
        bool smooth,
        double speedToDisplayScale,
        double tolerance,
        IReadOnlyList<Curve>? solidContours = null,
        ColorMapPreset colorMapPreset = ColorMapPreset.Velocity2)
    {
        var mesh = new Mesh();
        var exportPoints = new List<LbmExportPoint>();
        var exportFaces = new List<LbmExportFace>();
        var displaySpeeds = new List<double>();
        // Only sampled output honors sampleStep, and a zero or negative step becomes 1; unsampled
        // output always walks every cell.
        var step = sampled ? Math.Max(1, sampleStep) : 1;
        // Smooth wins over sampled for the label, so smooth sampled output is tagged "Smooth".
        var resultType = smooth ? "Smooth" : (sampled ? "Sampled" : "Full");
        // A NaN, infinite, zero or negative scale falls back to 1, which leaves solver speeds
        // unchanged.
        var scale = RuntimeCompat.IsFinite(speedToDisplayScale) && speedToDisplayScale > 0d ? speedToDisplayScale : 1d;
        var minSpeed = result.MinSpeed;
        var maxSpeed = result.MaxSpeed;
        // Widens a flat range so the color map never gets min equal to max; for example min = max
        // = 2 becomes 2 to 2 + 1e-12.
        if (maxSpeed <= minSpeed) maxSpeed = minSpeed + 1e-12;
        // The color range is kept in the same scaled units as every per-vertex display speed.
        var displayMin = minSpeed * scale;
        var displayMax = maxSpeed * scale;
        if (smooth)
        {
            BuildSmoothMesh(mesh, exportPoints, exportFaces, displaySpeeds, grid, plane, result, step, scale, displayMin, displayMax, solidContours, tolerance, colorMapPreset);
        }
        else
        {
            BuildUniformMesh(mesh, exportPoints, exportFaces, displaySpeeds, grid, plane, result, step, scale, displayMin, displayMax, solidContours, tolerance, colorMapPreset);
        }
        // If nothing was meshed, the lists are returned as they are, but display speeds are left
        // empty even if the smooth builder added vertices with no faces.
        if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            return new VelocityMeshBuildResult(
                mesh,
                new LbmExportDataset(exportPoints, exportFaces),
                resultType,
                displayMin,
                displayMax,
                colorMapPreset,
                Array.Empty<double>());
        }
        // Normals are computed only once faces exist, because the empty case has already returned.
        mesh.Normals.ComputeNormals();
        // An invalid mesh is replaced by an empty mesh and an empty dataset, so the export never
        // describes geometry that was thrown away.
        if (!mesh.IsValid)
        {
            return new VelocityMeshBuildResult(
                new Mesh(),
                new LbmExportDataset(Array.Empty<LbmExportPoint>(), Array.Empty<LbmExportFace>()),
                resultType,
                displayMin,
                displayMax,
                colorMapPreset,
                Array.Empty<double>());
        }
        return new VelocityMeshBuildResult(
            mesh,
            new LbmExportDataset(exportPoints, exportFaces),
            resultType,
            displayMin,
            displayMax,
            colorMapPreset,
            displaySpeeds.ToArray());
    }

    /// <summary>
    /// Returns the number of objects added, 1 or 0, so callers can sum counts across several
    /// builds.
    /// </summary>
    public static int Add(RhinoDoc doc, VelocityMeshBuildResult buildResult)
    {
        if (buildResult is null || !buildResult.HasGeometry)
        {
            return 0;
        }
        var attributes = new ObjectAttributes();
        // The result type is written under two keys, ResultType and VisualizationMode, with the
        // same value.
        attributes.SetUserString("ResultType", buildResult.ResultType);
        attributes.SetUserString("FastWindObjectType", "VelocityMesh");
        attributes.SetUserString("VisualizationMode", buildResult.ResultType);
        attributes.SetUserString("SpeedUnit", "m/s");
        // G17 writes enough digits for the double to parse back to the same value.
        attributes.SetUserString("SpeedMin", buildResult.MinSpeed.ToString("G17"));
        attributes.SetUserString("SpeedMax", buildResult.MaxSpeed.ToString("G17"));
        // Always tagged "Uniform", including meshes built by CreateComposite.
        attributes.SetUserString("GridType", "Uniform");
        attributes.SetUserString("ColorMap", ColorMap.GetDisplayName(buildResult.ColorMapPreset));
        attributes.SetUserString("LegendTickCount", "5");
        attributes.SetUserString("LegendSegmentCount", "32");
        // Writes the per-vertex speeds as a string attribute, which GetDisplaySpeeds reads back
        // when the mesh user data is gone.
        SetDisplaySpeeds(attributes, buildResult.DisplaySpeeds);
        // The array is cloned, so the user data does not share its array with the build result.
        buildResult.Mesh.UserData.Add(new VelocityVisualizationData((double[])buildResult.DisplaySpeeds.Clone()));
        var id = doc.Objects.AddMesh(buildResult.Mesh, attributes);
        // An empty Guid means the document rejected the mesh, so 0 is returned.
        return id == Guid.Empty ? 0 : 1;
    }

    /// <summary>
    /// Convenience wrapper that builds with the document's absolute tolerance and adds the result
    /// to that same document.
    /// </summary>
    public static int Build(
        RhinoDoc doc,
        SimulationGrid grid,
        Plane plane,
        LbmResult result,
        bool sampled,
        int sampleStep,
        bool smooth,
        double speedToDisplayScale,
        IReadOnlyList<Curve>? solidContours = null,
        ColorMapPreset colorMapPreset = ColorMapPreset.Velocity2)
    {
        var buildResult = Create(grid, plane, result, sampled, sampleStep, smooth, speedToDisplayScale, doc.ModelAbsoluteTolerance, solidContours, colorMapPreset);
        return Add(doc, buildResult);
    }

    /// <summary>
    /// Meshes the background grid first and each refinement block after it, all into one mesh, so
    /// refined regions replace the background cells under them.
    /// </summary>
    public static VelocityMeshBuildResult CreateComposite(
        CompositeGrid compositeGrid,
        LbmResult backgroundResult,
        IReadOnlyList<LbmResult> refinementResults,
        Plane plane,
        bool sampled,
        int sampleStep,
        bool smooth,
        double speedToDisplayScale,
        double tolerance,
        IReadOnlyList<Curve>? solidContours = null,
        ColorMapPreset colorMapPreset = ColorMapPreset.Velocity2)
    {
        var mesh = new Mesh();
        var exportPoints = new List<LbmExportPoint>();
        var exportFaces = new List<LbmExportFace>();
        var displaySpeeds = new List<double>();
        var step = sampled ? Math.Max(1, sampleStep) : 1;
        var resultType = smooth ? "Smooth" : (sampled ? "Sampled" : "Full");
        var scale = RuntimeCompat.IsFinite(speedToDisplayScale) && speedToDisplayScale > 0d ? speedToDisplayScale : 1d;
        // The color range comes from the background result only and is floored at zero; refinement
        // speeds are colored against this same range.
        var displayMin = Math.Max(0d, backgroundResult.MinSpeed * scale);
        // Keeps max strictly above min; for example a background range of 0 to 0 becomes 0 to
        // 1e-12.
        var displayMax = Math.Max(displayMin + 1e-12, backgroundResult.MaxSpeed * scale);

        // Background cells whose center lies inside a refinement block are skipped here, so that
        // block's finer cells fill the area without overlap.
        AddCompositeGridLayer(
            mesh,
            exportPoints,
            exportFaces,
            displaySpeeds,
            compositeGrid.BackgroundGrid,
            backgroundResult,
            compositeGrid,
            refinementResults,
            plane,
            step,
            scale,
            displayMin,
            displayMax,
            solidContours,
            tolerance,
            colorMapPreset,
            skipCoveredBackgroundCells: true);

        // Blocks and results are paired by index, and extra blocks or extra results beyond the
        // shorter list are ignored.
        for (var i = 0; i < compositeGrid.RefinementBlocks.Count && i < refinementResults.Count; i++)
        {
            AddCompositeGridLayer(
                mesh,
                exportPoints,
                exportFaces,
                displaySpeeds,
                compositeGrid.RefinementBlocks[i].Grid,
                refinementResults[i],
                compositeGrid,
                refinementResults,
                plane,
                step,
                scale,
                displayMin,
                displayMax,
                solidContours,
                tolerance,
                colorMapPreset,
                skipCoveredBackgroundCells: false);
        }

        // Same empty and invalid handling as in Create, so both entry points return results with
        // the same shape.
        if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            return new VelocityMeshBuildResult(
                mesh,
                new LbmExportDataset(exportPoints, exportFaces),
                resultType,
                displayMin,
                displayMax,
                colorMapPreset,
                Array.Empty<double>());
        }

        mesh.Normals.ComputeNormals();
        if (!mesh.IsValid)
        {
            return new VelocityMeshBuildResult(
                new Mesh(),
                new LbmExportDataset(Array.Empty<LbmExportPoint>(), Array.Empty<LbmExportFace>()),
                resultType,
                displayMin,
                displayMax,
                colorMapPreset,
                Array.Empty<double>());
        }

        return new VelocityMeshBuildResult(
            mesh,
            new LbmExportDataset(exportPoints, exportFaces),
            resultType,
            displayMin,
            displayMax,
            colorMapPreset,
            displaySpeeds.ToArray());
    }

    /// <summary>
    /// Follows the same per-cell rules as BuildUniformMesh, with an added option to skip cells that
    /// a refinement block covers.
    /// </summary>
    private static void AddCompositeGridLayer(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        SimulationGrid grid,
        LbmResult result,
        CompositeGrid compositeGrid,
        IReadOnlyList<LbmResult> refinementResults,
        Plane plane,
        int step,
        double scale,
        double minSpeed,
        double maxSpeed,
        IReadOnlyList<Curve>? solidContours,
        double tolerance,
        ColorMapPreset colorMapPreset,
        bool skipCoveredBackgroundCells)
    {
        for (int i = 0; i < grid.Nx; i += step)
        {
            for (int j = 0; j < grid.Ny; j += step)
            {
                // The covered test runs before any solid fraction work, so cells that will be
                // skipped cost only one lookup.
                if (skipCoveredBackgroundCells && IsCoveredByRefinement(compositeGrid, grid, i, j, step))
                {
                    continue;
                }

                var fullSolidFraction = step == 1
                    ? GetSolidFraction(grid, i, j)
                    : GetBlockSolidFraction(grid, i, j, step);
                if (fullSolidFraction >= HiddenSolidThreshold)
                {
                    continue;
                }

                var x0 = grid.MinX + i * grid.Dx;
                var y0 = grid.MinY + j * grid.Dy;
                var x1 = Math.Min(grid.MaxX, x0 + grid.Dx * step);
                var y1 = Math.Min(grid.MaxY, y0 + grid.Dy * step);
                if (x1 <= x0 || y1 <= y0)
                {
                    continue;
                }

                if (step > 1 && (fullSolidFraction > 1e-6 || IntersectsSolidContours(plane, x0, y0, x1, y1, solidContours, tolerance)))
                {
                    continue;
                }

                var solidFraction = step <= 1 ? fullSolidFraction : GetBlockSolidFraction(grid, i, j, step);
                if (step == 1 && solidFraction > 1e-6 && solidFraction < HiddenSolidThreshold)
                {
                    if (TryAddExactClippedCell(mesh, exportPoints, exportFaces, displaySpeeds, plane, grid, result, i, j, scale, minSpeed, maxSpeed, solidContours, tolerance, colorMapPreset))
                    {
                        continue;
                    }

                    AddPartialCell(mesh, exportPoints, exportFaces, displaySpeeds, plane, grid, result, i, j, scale, minSpeed, maxSpeed, colorMapPreset);
                    continue;
                }

                var displaySpeed = BlendDisplaySpeed(result, grid, i, j, scale, solidFraction);
                var worldVelocity = GetCellWorldVelocity(plane, result, grid, i, j, scale);
                AddQuad(mesh, exportPoints, exportFaces, displaySpeeds, plane, x0, y0, x1, y1, displaySpeed, worldVelocity, minSpeed, maxSpeed, colorMapPreset);
            }
        }
    }

    /// <summary>
    /// Tests the center of the step-sized block; for example with MinX 0, Dx 0.5, i 4 and step 2,
    /// the block spans x 2 to 3 and its center is 2.5.
    /// </summary>
    private static bool IsCoveredByRefinement(CompositeGrid compositeGrid, SimulationGrid grid, int i, int j, int step)
    {
        var x0 = grid.MinX + i * grid.Dx;
        var y0 = grid.MinY + j * grid.Dy;
        var x1 = x0 + grid.Dx * step;
        var y1 = y0 + grid.Dy * step;
        var cx = (x0 + x1) * 0.5;
        var cy = (y0 + y1) * 0.5;

        // A block that covers the point but is this same grid does not count, so a grid never
        // hides its own cells.
        return compositeGrid.TryGetCoveringBlock(cx, cy, out var covering) && covering is not null && !ReferenceEquals(covering.Grid, grid);
    }

    /// <summary>
    /// Recolors an existing velocity mesh in place from its stored display speeds and rewrites the
    /// legend attributes; returns false and changes nothing if the speeds are missing or do not
    /// match the vertex count.
    /// </summary>
    public static bool TryApplyLegend(Mesh mesh, ObjectAttributes attributes, LegendOptions options)
    {
        if (mesh is null || attributes is null || options is null)
        {
            return false;
        }

        // The length check keeps each color aligned with its vertex, because colors are rebuilt by
        // index.
        var displaySpeeds = GetDisplaySpeeds(mesh, attributes);
        if (displaySpeeds is null || displaySpeeds.Length != mesh.Vertices.Count)
        {
            return false;
        }

        // A non-finite minimum becomes 0 and a non-finite maximum becomes min + 1, so a legend
        // always has a usable range.
        var legendMin = RuntimeCompat.IsFinite(options.MinValue) ? options.MinValue : 0d;
        var legendMax = RuntimeCompat.IsFinite(options.MaxValue) ? options.MaxValue : legendMin + 1d;
        if (legendMax <= legendMin)
        {
            legendMax = legendMin + 1e-12;
        }

        // Fewer than two segments are raised to two, both for band sampling and for the stored
        // segment count.
        var segmentCount = Math.Max(2, options.SegmentCount);
        // Clearing before re-adding leaves exactly one color per vertex.
        mesh.VertexColors.Clear();
        for (var index = 0; index < displaySpeeds.Length; index++)
        {
            // In contour mode each speed is snapped to the center of its band, so vertices in the
            // same band share one flat color.
            var sampleValue = options.DisplayMode == LegendDisplayMode.Contour
                ? GetContourBandSampleValue(displaySpeeds[index], legendMin, legendMax, segmentCount)
                : displaySpeeds[index];
            var color = ColorMap.Evaluate(options.ColorMapPreset, sampleValue, legendMin, legendMax).AsSystemColor();
            mesh.VertexColors.Add(color);
        }

        // A blank unit falls back to m/s, and the other values are trimmed before they are stored.
        attributes.SetUserString("SpeedUnit", string.IsNullOrWhiteSpace(options.Unit) ? "m/s" : options.Unit.Trim());
        attributes.SetUserString("LegendTitle", options.Title?.Trim() ?? string.Empty);
        attributes.SetUserString("SpeedMin", legendMin.ToString("G17"));
        attributes.SetUserString("SpeedMax", legendMax.ToString("G17"));
        attributes.SetUserString("ColorMap", ColorMap.GetDisplayName(options.ColorMapPreset));
        attributes.SetUserString("LegendTickCount", Math.Max(2, options.TickCount).ToString());
        attributes.SetUserString("LegendSegmentCount", segmentCount.ToString());
        attributes.SetUserString("LegendDisplayMode", options.DisplayMode.ToString());
        // The speeds are written again, so the attribute string matches the mesh after the
        // recolor.
        SetDisplaySpeeds(attributes, displaySpeeds);
        return true;
    }

    /// <summary>
    /// Maps a value to the center of its band; for example with range 0 to 10 and 5 segments the
    /// band width is 2, so 3.7 falls in band 1 and returns 3, 10 returns 9, and -1 returns 1.
    /// </summary>
    private static double GetContourBandSampleValue(double value, double minValue, double maxValue, int segmentCount)
    {
        // Any non-finite input or empty range returns the minimum instead of a band center.
        if (!RuntimeCompat.IsFinite(value) || !RuntimeCompat.IsFinite(minValue) || !RuntimeCompat.IsFinite(maxValue) || maxValue <= minValue)
        {
            return minValue;
        }

        var safeSegmentCount = Math.Max(2, segmentCount);
        var step = (maxValue - minValue) / safeSegmentCount;
        if (!RuntimeCompat.IsFinite(step) || step <= 0d)
        {
            return minValue;
        }

        // Values on or beyond either end go to the first or last band center, which keeps the
        // floor below from seeing an exact upper edge.
        if (value <= minValue)
        {
            return minValue + step * 0.5;
        }

        if (value >= maxValue)
        {
            return maxValue - step * 0.5;
        }

        // The clamp keeps rounding at the upper edge from picking an index one past the last band.
        var bandIndex = Clamp((int)Math.Floor((value - minValue) / step), 0, safeSegmentCount - 1);
        return minValue + (bandIndex + 0.5) * step;
    }

    /// <summary>
    /// Prefers the speeds attached to the mesh as user data and falls back to the attribute string;
    /// returns null when neither matches the mesh's vertex count.
    /// </summary>
    public static double[]? GetDisplaySpeeds(Mesh mesh, ObjectAttributes? attributes)
    {
        if (mesh is null)
        {
            return null;
        }

        // Attached speeds are used only when their length still equals the vertex count, so a mesh
        // that was edited afterward falls through to the attribute.
        if (mesh.UserData.Find(typeof(VelocityVisualizationData)) is VelocityVisualizationData visualizationData &&
            visualizationData.DisplaySpeeds is not null &&
            visualizationData.DisplaySpeeds.Length == mesh.Vertices.Count)
        {
            return visualizationData.DisplaySpeeds;
        }

        var serialized = attributes?.GetUserString("VelocityDisplaySpeeds");
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return null;
        }

        // Any bad entry makes the whole decode fail, and a partial array is never returned.
        var decoded = DeserializeDisplaySpeeds(serialized.Trim());
        if (decoded is null || decoded.Length != mesh.Vertices.Count)
        {
            return null;
        }

        // A successful decode is attached to the mesh, so later calls skip parsing.
        mesh.UserData.Add(new VelocityVisualizationData(decoded));
        return decoded;
    }

    /// <summary>
    /// Writes nothing for null or empty speeds, so an earlier value on the attributes is kept in
    /// that case.
    /// </summary>
    private static void SetDisplaySpeeds(ObjectAttributes? attributes, IReadOnlyList<double> displaySpeeds)
    {
        if (attributes is null || displaySpeeds is null || displaySpeeds.Count == 0)
        {
            return;
        }

        attributes.SetUserString("VelocityDisplaySpeeds", SerializeDisplaySpeeds(displaySpeeds));
    }

    /// <summary>
    /// The round-trip format with the invariant culture gives a string that parses back to the same
    /// doubles whatever the machine's locale is.
    /// </summary>
    private static string SerializeDisplaySpeeds(IReadOnlyList<double> values)
    {
        var parts = new string[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            parts[i] = values[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Join(";", parts);
    }

    /// <summary>
    /// Expects the semicolon-joined format from SerializeDisplaySpeeds and returns null when the
    /// string has no entries.
    /// </summary>
    private static double[]? DeserializeDisplaySpeeds(string serialized)
    {
        // Empty entries are dropped, so a doubled or trailing semicolon does not count as a value.
        var parts = serialized.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        var values = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Rejects the whole string on the first entry that is unparsable, NaN or infinite.
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out values[i]) || !RuntimeCompat.IsFinite(values[i]))
            {
                return null;
            }
        }

        return values;
    }

    /// <summary>
    /// Emits one flat-colored quad per step-sized block; every quad gets its own four vertices, so
    /// neighboring quads never share a vertex or blend colors.
    /// </summary>
    private static void BuildUniformMesh(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        SimulationGrid grid,
        Plane plane,
        LbmResult result,
        int step,
        double scale,
        double minSpeed,
        double maxSpeed,
        IReadOnlyList<Curve>? solidContours,
        double tolerance,
        ColorMapPreset colorMapPreset)
    {
        for (int i = 0; i < grid.Nx; i += step)
        {
            for (int j = 0; j < grid.Ny; j += step)
            {
                // At step 1 the cell's own fraction is used, and for larger steps the mean over
                // the block.
                var fullSolidFraction = step == 1
                    ? GetSolidFraction(grid, i, j)
                    : GetBlockSolidFraction(grid, i, j, step);
                if (fullSolidFraction >= HiddenSolidThreshold)
                {
                    continue;
                }

                // The far edges are clamped to the grid bounds, so the last block in a row can be
                // narrower than step cells.
                var x0 = grid.MinX + i * grid.Dx;
                var y0 = grid.MinY + j * grid.Dy;
                var x1 = Math.Min(grid.MaxX, x0 + grid.Dx * step);
                var y1 = Math.Min(grid.MaxY, y0 + grid.Dy * step);
                // Guards against blocks that start at or past the grid edge and would collapse to
                // zero width.
                if (x1 <= x0 || y1 <= y0)
                {
                    continue;
                }

                // At step above 1 a block with any solid, or one crossed by or lying inside a
                // contour, is dropped whole instead of being clipped.
                if (step > 1 && (fullSolidFraction > 1e-6 || IntersectsSolidContours(plane, x0, y0, x1, y1, solidContours, tolerance)))
                {
                    continue;
                }

                // Because of the skip above, a block with step above 1 that reaches this point has
                // a solid fraction of at most 1e-6.
                var solidFraction = step <= 1 ? fullSolidFraction : GetBlockSolidFraction(grid, i, j, step);
                // Only single cells that are partly solid get clipped, first against the contours
                // and, if that yields no geometry, by the solid subcell mask.
                if (step == 1 && solidFraction > 1e-6 && solidFraction < HiddenSolidThreshold)
                {
                    if (TryAddExactClippedCell(mesh, exportPoints, exportFaces, displaySpeeds, plane, grid, result, i, j, scale, minSpeed, maxSpeed, solidContours, tolerance, colorMapPreset))
                    {
                        continue;
                    }

                    AddPartialCell(mesh, exportPoints, exportFaces, displaySpeeds, plane, grid, result, i, j, scale, minSpeed, maxSpeed, colorMapPreset);
                    continue;
                }

                // The speed is blended over neighbors, but the velocity comes from the cell alone,
                // so an exported face can pair a smoothed speed with an unsmoothed direction.
                var displaySpeed = BlendDisplaySpeed(result, grid, i, j, scale, solidFraction);
                var worldVelocity = GetCellWorldVelocity(plane, result, grid, i, j, scale);
                AddQuad(mesh, exportPoints, exportFaces, displaySpeeds, plane, x0, y0, x1, y1, displaySpeed, worldVelocity, minSpeed, maxSpeed, colorMapPreset);
            }
        }
    }

    /// <summary>
    /// Builds one shared vertex lattice with a color per vertex, so colors interpolate across
    /// faces, then adds a quad only where a block is free of solid and contours.
    /// </summary>
    private static void BuildSmoothMesh(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        SimulationGrid grid,
        Plane plane,
        LbmResult result,
        int step,
        double scale,
        double minSpeed,
        double maxSpeed,
        IReadOnlyList<Curve>? solidContours,
        double tolerance,
        ColorMapPreset colorMapPreset)
    {
        // Integer division drops trailing cells that do not fill a whole step; for example Nx 10
        // with step 3 gives 3 cells, and columns beyond index 9 are never reached.
        var cellsX = grid.Nx / step;
        var cellsY = grid.Ny / step;
        if (cellsX < 1 || cellsY < 1)
        {
            return;
        }

        // Lattice indices map to mesh vertex indices, which are also the indices of the export
        // points and display speeds.
        var vertexIndices = new int[cellsX + 1, cellsY + 1];
        for (int i = 0; i <= cellsX; i++)
        {
            for (int j = 0; j <= cellsY; j++)
            {
                // At step 1 the last lattice line sits at MinX + Nx*Dx, which is clamped to MaxX,
                // while its sample index 10 is clamped to 9 for Nx 10.
                var x = grid.MinX + i * step * grid.Dx;
                var y = grid.MinY + j * step * grid.Dy;
                if (x > grid.MaxX) x = grid.MaxX;
                if (y > grid.MaxY) y = grid.MaxY;
                var gridI = Clamp(i * step, 0, grid.Nx - 1);
                var gridJ = Clamp(j * step, 0, grid.Ny - 1);
                // Each vertex takes its speed from the single cell at its lower-left corner index.
                var solidFraction = GetSolidFraction(grid, gridI, gridJ);
                var displaySpeed = BlendDisplaySpeed(result, grid, gridI, gridJ, scale, solidFraction);

                var point = plane.PointAt(x, y);
                var index = mesh.Vertices.Count;
                mesh.Vertices.Add(point);
                var color = ColorMap.Evaluate(colorMapPreset, displaySpeed, minSpeed, maxSpeed).AsSystemColor();
                mesh.VertexColors.Add(color);
                // Vertex velocity is that cell's raw velocity with no neighbor blending.
                var worldVelocity = ToWorldVelocity(plane, result.Ux[gridI, gridJ], result.Uy[gridI, gridJ], scale);
                exportPoints.Add(new LbmExportPoint(point.X, point.Y, point.Z, displaySpeed, worldVelocity.X, worldVelocity.Y, worldVelocity.Z));
                displaySpeeds.Add(displaySpeed);
                vertexIndices[i, j] = index;
            }
        }

        // Every lattice vertex was added above, so vertices around skipped faces remain in the
        // mesh but no face uses them.
        for (int i = 0; i < cellsX; i++)
        {
            for (int j = 0; j < cellsY; j++)
            {
                var x0 = grid.MinX + i * step * grid.Dx;
                var y0 = grid.MinY + j * step * grid.Dy;
                var x1 = Math.Min(grid.MaxX, x0 + grid.Dx * step);
                var y1 = Math.Min(grid.MaxY, y0 + grid.Dy * step);
                if (x1 <= x0 || y1 <= y0)
                {
                    continue;
                }

                // The block is judged only by its four corner cells, so solid lying only in the
                // interior of a block is not seen here.
                var faceSolidFraction = GetFaceSolidFraction(grid, i, j, step);
                if (faceSolidFraction >= HiddenSolidThreshold)
                {
                    continue;
                }

                // A block with no solid at its corners can still be dropped if a contour crosses
                // it or encloses part of it.
                if (faceSolidFraction <= 1e-6 && IntersectsSolidContours(plane, x0, y0, x1, y1, solidContours, tolerance))
                {
                    continue;
                }

                // Any corner solid at all hides the face, so smooth output has no clipped or
                // partial faces.
                if (faceSolidFraction > 1e-6)
                {
                    continue;
                }

                var i0 = vertexIndices[i, j];
                var i1 = vertexIndices[i + 1, j];
                var i2 = vertexIndices[i + 1, j + 1];
                var i3 = vertexIndices[i, j + 1];
                mesh.Faces.AddFace(i0, i1, i2, i3);
                // The export face takes its speed and velocity from its first corner, which works
                // because display speeds share the vertex numbering.
                var displaySpeed = displaySpeeds[i0];
                var vx = exportPoints[i0].VelocityX;
                var vy = exportPoints[i0].VelocityY;
                var vz = exportPoints[i0].VelocityZ;
                exportFaces.Add(new LbmExportFace(new[] { i0, i1, i2, i3 }, displaySpeed, vx, vy, vz));
            }
        }
    }

    /// <summary>
    /// Appends one axis-aligned quad in plane coordinates with four new vertices, all four set to
    /// the same speed, velocity and color.
    /// </summary>
    private static void AddQuad(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        Plane plane,
        double x0,
        double y0,
        double x1,
        double y1,
        double displaySpeed,
        Vector3 worldVelocity,
        double minSpeed,
        double maxSpeed,
        ColorMapPreset colorMapPreset)
    {
        var p0 = plane.PointAt(x0, y0);
        var p1 = plane.PointAt(x1, y0);
        var p2 = plane.PointAt(x1, y1);
        var p3 = plane.PointAt(x0, y1);
        var vx = worldVelocity.X;
        var vy = worldVelocity.Y;
        var vz = worldVelocity.Z;

        // The base index is read before adding, so the face refers to the four vertices added just
        // below.
        var baseIndex = mesh.Vertices.Count;
        mesh.Vertices.Add(p0);
        mesh.Vertices.Add(p1);
        mesh.Vertices.Add(p2);
        mesh.Vertices.Add(p3);
        // The corners run counterclockwise in the plane's own x and y, so for x1 > x0 and y1 > y0
        // the face normal follows the plane's Z axis.
        mesh.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 3);
        exportPoints.Add(new LbmExportPoint(p0.X, p0.Y, p0.Z, displaySpeed, vx, vy, vz));
        exportPoints.Add(new LbmExportPoint(p1.X, p1.Y, p1.Z, displaySpeed, vx, vy, vz));
        exportPoints.Add(new LbmExportPoint(p2.X, p2.Y, p2.Z, displaySpeed, vx, vy, vz));
        exportPoints.Add(new LbmExportPoint(p3.X, p3.Y, p3.Z, displaySpeed, vx, vy, vz));
        exportFaces.Add(new LbmExportFace(new[] { baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 3 }, displaySpeed, vx, vy, vz));

        // The color is computed once and given to all four vertices, which makes the quad a single
        // flat color.
        var color = ColorMap.Evaluate(colorMapPreset, displaySpeed, minSpeed, maxSpeed).AsSystemColor();
        mesh.VertexColors.Add(color);
        mesh.VertexColors.Add(color);
        mesh.VertexColors.Add(color);
        mesh.VertexColors.Add(color);
        displaySpeeds.Add(displaySpeed);
        displaySpeeds.Add(displaySpeed);
        displaySpeeds.Add(displaySpeed);
        displaySpeeds.Add(displaySpeed);
    }

    /// <summary>
    /// Maps solver x and y velocity onto the plane's axes and scales them, then narrows the result
    /// to float for the export vector.
    /// </summary>
    private static Vector3 ToWorldVelocity(Plane plane, double velocityX, double velocityY, double scale)
    {
        var world = plane.XAxis * (velocityX * scale) + plane.YAxis * (velocityY * scale);
        return new Vector3((float)world.X, (float)world.Y, (float)world.Z);
    }

    /// <summary>
    /// Fluid-weighted 3x3 average of velocity, done the same way as BlendDisplaySpeed; returns zero
    /// for hidden cells or when no neighbor has fluid.
    /// </summary>
    private static Vector3 BlendWorldVelocity(Plane plane, LbmResult result, SimulationGrid grid, int i, int j, double scale, double solidFraction)
    {
        if (solidFraction >= HiddenSolidThreshold)
        {
            return Vector3.Zero;
        }

        double sumX = 0d;
        double sumY = 0d;
        double totalWeight = 0d;
        for (var di = -1; di <= 1; di++)
        {
            for (var dj = -1; dj <= 1; dj++)
            {
                var ni = Clamp(i + di, 0, grid.Nx - 1);
                var nj = Clamp(j + dj, 0, grid.Ny - 1);
                var weight = 1d - GetSolidFraction(grid, ni, nj);
                if (weight <= 1e-6)
                {
                    continue;
                }

                sumX += result.Ux[ni, nj] * weight;
                sumY += result.Uy[ni, nj] * weight;
                totalWeight += weight;
            }
        }

        if (totalWeight <= 1e-6)
        {
            return Vector3.Zero;
        }

        return ToWorldVelocity(plane, sumX / totalWeight, sumY / totalWeight, scale);
    }

    /// <summary>
    /// Raw cell velocity with no neighbor averaging, used for full cells and sampled blocks.
    /// </summary>
    private static Vector3 GetCellWorldVelocity(Plane plane, LbmResult result, SimulationGrid grid, int i, int j, double scale)
    {
        return ToWorldVelocity(plane, result.Ux[i, j], result.Uy[i, j], scale);
    }

    /// <summary>
    /// Averages speed over the 3x3 neighborhood weighted by each neighbor's fluid fraction, then
    /// scales it; for example eight fluid neighbors at speed 2 plus one half-solid neighbor at 4
    /// give (16 + 2) / 8.5, about 2.12.
    /// </summary>
    private static double BlendDisplaySpeed(LbmResult result, SimulationGrid grid, int i, int j, double scale, double solidFraction)
    {
        if (solidFraction >= HiddenSolidThreshold)
        {
            return 0d;
        }

        double sum = 0d;
        double totalWeight = 0d;
        for (var di = -1; di <= 1; di++)
        {
            for (var dj = -1; dj <= 1; dj++)
            {
                // Clamping at the edges repeats border cells, so a corner cell is counted four
                // times in its own average.
                var ni = Clamp(i + di, 0, grid.Nx - 1);
                var nj = Clamp(j + dj, 0, grid.Ny - 1);
                var weight = 1d - GetSolidFraction(grid, ni, nj);
                // Neighbors that are almost entirely solid are left out, so they neither add speed
                // nor dilute the average.
                if (weight <= 1e-6)
                {
                    continue;
                }

                sum += result.Speed[ni, nj] * weight;
                totalWeight += weight;
            }
        }

        if (totalWeight <= 1e-6)
        {
            return 0d;
        }

        return (sum / totalWeight) * scale;
    }

    /// <summary>
    /// Mean solid fraction over a step by step block, cut off at the grid edge; for example Nx 10,
    /// i 8 and step 4 average only columns 8 and 9.
    /// </summary>
    private static double GetBlockSolidFraction(SimulationGrid grid, int i, int j, int step)
    {
        if (step <= 1)
        {
            return GetSolidFraction(grid, i, j);
        }

        var maxX = Math.Min(grid.Nx, i + step);
        var maxY = Math.Min(grid.Ny, j + step);
        double sum = 0d;
        var count = 0;
        for (var x = i; x < maxX; x++)
        {
            for (var y = j; y < maxY; y++)
            {
                sum += GetSolidFraction(grid, x, y);
                count++;
            }
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// True if any valid contour crosses the cell outline, contains a corner or the center, or has
    /// its start point inside the cell, which catches a contour lying wholly within the cell.
    /// </summary>
    private static bool IntersectsSolidContours(
        Plane plane,
        double x0,
        double y0,
        double x1,
        double y1,
        IReadOnlyList<Curve>? solidContours,
        double tolerance)
    {
        if (solidContours is null || solidContours.Count == 0)
        {
            return false;
        }

        // The cell outline is built in plane coordinates, matching the space that PointAt and the
        // contour containment test use.
        var rect = new Rectangle3d(plane, new Interval(x0, x1), new Interval(y0, y1));
        using var rectCurve = rect.ToNurbsCurve();
        if (rectCurve is null)
        {
            return false;
        }

        var center = plane.PointAt((x0 + x1) * 0.5, (y0 + y1) * 0.5);
        var corner0 = plane.PointAt(x0, y0);
        var corner1 = plane.PointAt(x1, y0);
        var corner2 = plane.PointAt(x1, y1);
        var corner3 = plane.PointAt(x0, y1);

        for (var i = 0; i < solidContours.Count; i++)
        {
            var contour = solidContours[i];
            if (contour is null || !contour.IsValid)
            {
                continue;
            }

            // A curve-curve hit means the contour crosses or touches the cell boundary.
            if (Intersection.CurveCurve(rectCurve, contour, tolerance, tolerance)?.Count > 0)
            {
                return true;
            }

            // Testing the corners and the center catches a cell that lies entirely inside a
            // contour, where no boundary crossing occurs.
            if (ContainsPoint(contour, plane, corner0, tolerance) ||
                ContainsPoint(contour, plane, corner1, tolerance) ||
                ContainsPoint(contour, plane, corner2, tolerance) ||
                ContainsPoint(contour, plane, corner3, tolerance) ||
                ContainsPoint(contour, plane, center, tolerance))
            {
                return true;
            }

            // A contour small enough to sit inside the cell touches none of the tests above, so
            // its start point is checked against the cell bounds.
            if (IsPointInsideRectangle(plane, x0, y0, x1, y1, contour.PointAtStart, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A point on the contour counts as inside, so a cell that only touches a contour is treated as
    /// solid.
    /// </summary>
    private static bool ContainsPoint(Curve contour, Plane plane, Point3d point, double tolerance)
    {
        var containment = contour.Contains(point, plane, tolerance);
        return containment == PointContainment.Inside || containment == PointContainment.Coincident;
    }

    /// <summary>
    /// Projects the point onto the plane and compares its parameters with cell bounds widened by
    /// tolerance on every side.
    /// </summary>
    private static bool IsPointInsideRectangle(Plane plane, double x0, double y0, double x1, double y1, Point3d point, double tolerance)
    {
        if (!plane.ClosestParameter(point, out var u, out var v))
        {
            return false;
        }

        var minX = Math.Min(x0, x1) - tolerance;
        var maxX = Math.Max(x0, x1) + tolerance;
        var minY = Math.Min(y0, y1) - tolerance;
        var maxY = Math.Max(y0, y1) + tolerance;
        return u >= minX && u <= maxX && v >= minY && v <= maxY;
    }

    /// <summary>
    /// Clips one full Dx by Dy cell against all contours and meshes the remaining fluid region;
    /// returns false when there are no contours, the difference is empty, or no piece could be
    /// meshed, so the caller can fall back to the subcell mask.
    /// </summary>
    private static bool TryAddExactClippedCell(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        Plane plane,
        SimulationGrid grid,
        LbmResult result,
        int i,
        int j,
        double scale,
        double minSpeed,
        double maxSpeed,
        IReadOnlyList<Curve>? solidContours,
        double tolerance,
        ColorMapPreset colorMapPreset)
    {
        if (solidContours is null || solidContours.Count == 0)
        {
            return false;
        }

        var x0 = grid.MinX + i * grid.Dx;
        var y0 = grid.MinY + j * grid.Dy;
        var x1 = x0 + grid.Dx;
        var y1 = y0 + grid.Dy;
        var rect = new Rectangle3d(plane, new Interval(x0, x1), new Interval(y0, y1));
        var cellCurve = rect.ToNurbsCurve();
        // Subtracts every solid contour from the cell outline, leaving only the fluid part of the
        // cell.
        var clipped = Curve.CreateBooleanDifference(cellCurve, solidContours, tolerance);
        if (clipped is null || clipped.Length == 0)
        {
            return false;
        }

        // Speed and velocity are both neighbor-blended here, and one color covers every clipped
        // piece of the cell.
        var solidFraction = GetSolidFraction(grid, i, j);
        var displaySpeed = BlendDisplaySpeed(result, grid, i, j, scale, solidFraction);
        var worldVelocity = BlendWorldVelocity(plane, result, grid, i, j, scale, solidFraction);
        var color = ColorMap.Evaluate(colorMapPreset, displaySpeed, minSpeed, maxSpeed).AsSystemColor();
        var any = false;

        foreach (var curve in clipped)
        {
            // Only closed curves can bound a planar region, so open results are skipped.
            if (curve is null || !curve.IsClosed)
            {
                continue;
            }

            var breps = Brep.CreatePlanarBreps(curve, tolerance);
            if (breps is null || breps.Length == 0)
            {
                continue;
            }

            foreach (var brep in breps)
            {
                // The fast render settings tessellate each fluid region, and the pieces may
                // contain triangles as well as quads.
                var submeshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (submeshes is null || submeshes.Length == 0)
                {
                    continue;
                }

                foreach (var subMesh in submeshes)
                {
                    // Colors every submesh vertex before appending it, so the merged mesh still
                    // has one color per vertex.
                    subMesh.VertexColors.CreateMonotoneMesh(color);
                    AppendSubMesh(mesh, exportPoints, exportFaces, displaySpeeds, subMesh, displaySpeed, worldVelocity);
                    any = true;
                }
            }
        }

        return any;
    }

    /// <summary>
    /// Adds a submesh's vertices and faces to the shared mesh and the export lists, shifting face
    /// indices by the current vertex count.
    /// </summary>
    private static void AppendSubMesh(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        Mesh subMesh,
        double displaySpeed,
        Vector3 worldVelocity)
    {
        // This works only because the export point count equals the mesh vertex count at this
        // moment, which keeps the shifted indices correct after the append below.
        var startIndex = exportPoints.Count;
        for (var i = 0; i < subMesh.Vertices.Count; i++)
        {
            var vertex = subMesh.Vertices[i];
            exportPoints.Add(new LbmExportPoint(vertex.X, vertex.Y, vertex.Z, displaySpeed, worldVelocity.X, worldVelocity.Y, worldVelocity.Z));
            displaySpeeds.Add(displaySpeed);
        }

        for (var i = 0; i < subMesh.Faces.Count; i++)
        {
            var face = subMesh.Faces[i];
            // Triangles are exported with three indices and quads with four.
            if (face.IsQuad)
            {
                exportFaces.Add(new LbmExportFace(
                    new[] { face.A + startIndex, face.B + startIndex, face.C + startIndex, face.D + startIndex },
                    displaySpeed,
                    worldVelocity.X,
                    worldVelocity.Y,
                    worldVelocity.Z));
            }
            else
            {
                exportFaces.Add(new LbmExportFace(
                    new[] { face.A + startIndex, face.B + startIndex, face.C + startIndex },
                    displaySpeed,
                    worldVelocity.X,
                    worldVelocity.Y,
                    worldVelocity.Z));
            }
        }

        // The append comes after the export entries are written, so startIndex still matches the
        // first appended vertex.
        mesh.Append(subMesh);
    }

    /// <summary>
    /// Falls back to the solid subcell mask, adding one small quad for each fluid subcell, all
    /// sharing the cell's blended speed, velocity and color.
    /// </summary>
    private static void AddPartialCell(
        Mesh mesh,
        List<LbmExportPoint> exportPoints,
        List<LbmExportFace> exportFaces,
        List<double> displaySpeeds,
        Plane plane,
        SimulationGrid grid,
        LbmResult result,
        int i,
        int j,
        double scale,
        double minSpeed,
        double maxSpeed,
        ColorMapPreset colorMapPreset)
    {
        // A divisions setting of zero or less becomes 1, so the cell is then treated as a single
        // subcell.
        var subdivisions = Math.Max(1, grid.SolidMaskDivisions);
        var mask = grid.SolidMask[i, j];
        var subDx = grid.Dx / subdivisions;
        var subDy = grid.Dy / subdivisions;
        var originX = grid.MinX + i * grid.Dx;
        var originY = grid.MinY + j * grid.Dy;
        var solidFraction = GetSolidFraction(grid, i, j);
        var displaySpeed = BlendDisplaySpeed(result, grid, i, j, scale, solidFraction);
        var worldVelocity = BlendWorldVelocity(plane, result, grid, i, j, scale, solidFraction);

        // Bits are read row by row with ii changing fastest; for example with 4 divisions, bit 5
        // is ii 1, jj 1.
        var bit = 0;
        for (var jj = 0; jj < subdivisions; jj++)
        {
            for (var ii = 0; ii < subdivisions; ii++)
            {
                // A set bit marks a solid subcell, which is left out.
                var isSolid = (mask & (1 << bit)) != 0;
                bit++;
                if (isSolid)
                {
                    continue;
                }

                var x0 = originX + ii * subDx;
                var y0 = originY + jj * subDy;
                var x1 = x0 + subDx;
                var y1 = y0 + subDy;
                AddQuad(mesh, exportPoints, exportFaces, displaySpeeds, plane, x0, y0, x1, y1, displaySpeed, worldVelocity, minSpeed, maxSpeed, colorMapPreset);
            }
        }
    }

    /// <summary>
    /// Averages the solid fraction of the four corner cells of a smooth-mode block; for example ii
    /// 1 at step 4 uses columns 4 and 7.
    /// </summary>
    private static double GetFaceSolidFraction(SimulationGrid grid, int ii, int jj, int step)
    {
        var i0 = Clamp(ii * step, 0, grid.Nx - 1);
        var j0 = Clamp(jj * step, 0, grid.Ny - 1);
        var i1 = Clamp((ii + 1) * step - 1, 0, grid.Nx - 1);
        var j1 = Clamp((jj + 1) * step - 1, 0, grid.Ny - 1);
        return (
            GetSolidFraction(grid, i0, j0) +
            GetSolidFraction(grid, i1, j0) +
            GetSolidFraction(grid, i1, j1) +
            GetSolidFraction(grid, i0, j1)) * 0.25;
    }

    /// <summary>
    /// Reads a cell's solid fraction directly, with no bounds check, so callers clamp their indices
    /// first.
    /// </summary>
    private static double GetSolidFraction(SimulationGrid grid, int i, int j)
    {
        return grid.SolidFraction[i, j];
    }

}
