/*
 * Repeats each solve command's work without prompts. First, obstacles become closed curves, by
 * plan projection or by a vertical section. A flow-aligned rectangle is gridded around them, and
 * D2Q9Solver or CompositeLbmSolver is run with that command's parameters. Then the velocity mesh,
 * a legend and fresh streamlines are added to the document, and Finish adds the obstacle outlines,
 * exports CSV and VTK, and captures the English export report. The Outcome keeps the result, grid
 * and plane, so SpeedAt can sample a world point.
 */
using System.Globalization;
using LbmCore.Export;
using LbmCore.Model;
using LbmCore.Solver;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLbmPlugin;
using RhinoLbmPlugin.Commands;
using RhinoLbmPlugin.Geometry;
using RhinoLbmPlugin.Visualization;

namespace FastWind.Tests;

// What each solve command does after its licence gate: the classes it calls, in the same order,
// with its settings, on the session's box (0..10 x 0..10 x 0..20) and a small tunnel (multipliers 1, 3, 1).
internal static class Jobs
{
    public sealed record Outcome(LbmResult Result, SimulationGrid Grid, Plane Plane, ResultExportOutcome Export, string Report, int SnapshotFiles);

    public static Outcome FastWind(RhinoDoc doc, string exportDirectory)
    {
        // Default preset direction N: wind from +Y, flowing towards -Y.
        var (breps, rectangle, flow, windSpeed) = Tunnel(doc, new Vector3d(0, -1, 0));
        var obstacles = BrepProjector.ProjectToClosedCurves(breps, rectangle.Plane, doc, out _);
        // The tunnel worked out in Tunnel is 90 by 50, so the cell size is 90 / 80 = 1.125.
        var grid = GridBuilder.Build(rectangle, Math.Max(rectangle.Width, rectangle.Height) / 80.0, obstacles, doc);
        var (boundary, inletX, inletY, displayScale) = Inlet(rectangle.Plane, flow, windSpeed);
        var parameters = new LbmParameters
        {
            MaxIterations = 600,
            ResidualThreshold = 1e-5,
            RelaxationTime = 0.6,
            InletVelocityX = inletX,
            InletVelocityY = inletY,
            OutflowBoundary = OutflowBoundaryModel.NeumannP0,
        };
        // The iteration callback does nothing; only the final result is used.
        var result = new D2Q9Solver().Solve(grid, parameters, boundary, onIteration: (_, _, _) => { });
        var mesh = VelocityMeshBuilder.Create(grid, rectangle.Plane, result, false, 4, false, displayScale, doc.ModelAbsoluteTolerance, obstacles, ColorMapPreset.Velocity2);
        VelocityMeshBuilder.Add(doc, mesh);
        BuildLegend(doc);
        // Existing streamline objects are cleared before new ones are built, so repeated jobs on
        // one document leave one set.
        VisualizationObjectLocator.DeleteStreamlineObjects(doc);
        StreamlineBuilder.Build(doc, grid, rectangle.Plane, result, displayScale, 6, 240);
        return Finish(doc, exportDirectory, result, grid, rectangle.Plane, mesh, obstacles, 0);
    }

    public static Outcome FastWindLes(RhinoDoc doc, string exportDirectory)
    {
        var (breps, rectangle, flow, windSpeed) = Tunnel(doc, new Vector3d(0, -1, 0));
        var projected = BrepProjector.ProjectToClosedCurves(breps, rectangle.Plane, doc, out _);
        // The LES job uses a coarser background of 90 / 60 = 1.5 per cell and refines near the box
        // instead.
        var targetCellSize = Math.Max(rectangle.Width, rectangle.Height) / 60.0;
        var grid = GridBuilder.Build(rectangle, targetCellSize, projected, doc);
        var (boundary, velX, velY, displayScale) = Inlet(rectangle.Plane, flow, windSpeed);
        var snapshots = 0;
        var parameters = new LbmParameters
        {
            MaxIterations = 600,
            ResidualThreshold = 1e-6,
            RelaxationTime = 0.505,
            CollisionModel = CollisionModel.RegularizedBgk,
            InletVelocityX = velX,
            InletVelocityY = velY,
            OutflowBoundary = OutflowBoundaryModel.ConvectiveRelaxation,
            SnapshotStride = 300,
        };
        // The planner's last argument is six background cells, 6 * 1.5 = 9.
        var plan = AdaptiveGridPlanner.Create(rectangle.Plane, grid, projected, 1, 2, targetCellSize * 6.0);
        var blocks = plan.Blocks.Select(planned => new RefinementBlock(
            planned.MinX, planned.MinY, planned.MaxX, planned.MaxY, planned.Level, planned.RefinementRatio,
            planned.ParentMinI, planned.ParentMinJ, planned.ParentMaxI, planned.ParentMaxJ,
            GridBuilder.Build(rectangle.Plane, planned.MinX, planned.MinY, planned.MaxX, planned.MaxY,
                Math.Max(8, (planned.ParentMaxI - planned.ParentMinI + 1) * planned.RefinementRatio),
                Math.Max(8, (planned.ParentMaxJ - planned.ParentMinJ + 1) * planned.RefinementRatio), projected, doc))).ToList();
        // The single box must yield exactly one block; otherwise the test stops here.
        Assert.Single(blocks);
        // Each snapshot builds a composite preview and exports it under its iteration number, and
        // only exports that succeed are counted.
        parameters.CompositeSnapshotCallback = (snapshot, iteration) =>
        {
            var preview = VelocityMeshBuilder.CreateComposite(snapshot.CompositeGrid, snapshot.BackgroundResult, snapshot.RefinementResults, rectangle.Plane, false, 4, true, displayScale, doc.ModelAbsoluteTolerance, projected, ColorMapPreset.Velocity2);
            snapshots += new ResultExportService(exportDirectory).Export(preview.ExportDataset, iteration).Success ? 1 : 0;
        };
        var composite = new CompositeLbmSolver().Solve(new CompositeGrid(grid, blocks), parameters, boundary, onIteration: (_, _, _) => { });
        var mesh = VelocityMeshBuilder.CreateComposite(composite.CompositeGrid, composite.BackgroundResult, composite.RefinementResults, rectangle.Plane, false, 4, true, displayScale, doc.ModelAbsoluteTolerance, projected, ColorMapPreset.Velocity2);
        VelocityMeshBuilder.Add(doc, mesh);
        BuildLegend(doc);
        VisualizationObjectLocator.DeleteStreamlineObjects(doc);
        StreamlineBuilder.BuildComposite(doc, composite.CompositeGrid, composite.BackgroundResult, composite.RefinementResults, rectangle.Plane, displayScale, 4, 350);
        // Export and SpeedAt use the stitched single-grid result, not the per-block results.
        return Finish(doc, exportDirectory, composite.StitchedResult, composite.StitchedGrid, rectangle.Plane, mesh, projected, snapshots);
    }

    public static Outcome FastWindSection(RhinoDoc doc, string exportDirectory)
    {
        // Section baseline picked from (-20, 5, 0) to (40, 5, 0): a vertical plane through the box.
        var breps = BrepProjector.ExtractBreps(doc.Objects.GetObjectList(ObjectType.Brep).Select(obj => new ObjRef(obj)));
        // The plane's X axis runs along world +X from x = -20, and its Y axis is world Z, so a
        // world point (x, 5, z) has plane coordinates (x + 20, z).
        var sectionPlane = new Plane(new Point3d(-20, 5, 0), new Vector3d(1, 0, 0), Vector3d.ZAxis);
        var sectioned = BrepProjector.SectionToClosedCurves(breps, sectionPlane, doc, out _);
        var bounds = BoundingBox.Empty;
        foreach (var curve in sectioned)
        {
            bounds.Union(curve.GetBoundingBox(sectionPlane));
        }

        // The box cut gives plane x 20..30 and heights 0..20, so height = 20.
        var height = bounds.Max.Y;
        // Starting one height upstream of the obstacle puts the origin at plane x = 20 - 20 = 0,
        // which is world (-20, 5, 0).
        var origin = sectionPlane.PointAt(bounds.Min.X - height, 0.0);
        // The width is 10 + 4 * 20 = 90, leaving three heights of room downstream; the height is
        // 2.5 * 20 = 50.
        var rectangle = new Rectangle3d(new Plane(origin, sectionPlane.XAxis, sectionPlane.YAxis), new Interval(0, bounds.Max.X - bounds.Min.X + (4 * height)), new Interval(0, 2.5 * height));
        var grid = GridBuilder.Build(rectangle, Math.Max(rectangle.Width, rectangle.Height) / 80.0, sectioned, doc);
        var boundaryMapping = new BoundaryMapping(DomainSide.Left, DomainSide.Right, DomainSide.Bottom, DomainSide.Top, BoundarySideBehavior.VelocityInlet, BoundarySideBehavior.PressureOutlet);
        var exponent = GradientWindProfile.GetExponent(AshraeTerrainCategory.C);
        var topSpeed = GradientWindProfile.EvaluateSpeedAtHeight(5.0, rectangle.Height, exponent);
        // Dividing by the speed at the top of the domain maps that speed to 0.08 lattice units,
        // which matches InletVelocityX.
        var speedToLbmScale = 0.08 / topSpeed;
        var parameters = new LbmParameters
        {
            MaxIterations = 800,
            ResidualThreshold = 1e-6,
            RelaxationTime = 0.505,
            CollisionModel = CollisionModel.Mrt,
            InletVelocityX = 0.08,
            InletBoundary = InletBoundaryModel.PowerLawProfile,
            InletProfile = (side, i, j) =>
            {
                // The cell centre's plane Y is turned into a world Z, clamped at 0, so each inlet
                // row gets the power-law speed at its own height.
                var zModel = Math.Max(0.0, rectangle.Plane.PointAt(0.0, grid.CellCenter(i, j).y).Z);
                return (GradientWindProfile.EvaluateSpeedAtHeight(5.0, zModel, exponent) * speedToLbmScale, 0.0);
            },
            OutflowBoundary = OutflowBoundaryModel.ConvectiveOutflow,
        };
        var result = new D2Q9Solver().Solve(grid, parameters, boundaryMapping, (_, _, _) => { });
        // 1 / speedToLbmScale turns lattice speeds back into wind speeds for colouring and
        // streamlines.
        var mesh = VelocityMeshBuilder.Create(grid, rectangle.Plane, result, false, 4, true, 1.0 / speedToLbmScale, doc.ModelAbsoluteTolerance, sectioned, ColorMapPreset.Velocity2);
        VelocityMeshBuilder.Add(doc, mesh);
        BuildLegend(doc);
        VisualizationObjectLocator.DeleteStreamlineObjects(doc);
        StreamlineBuilder.Build(doc, grid, rectangle.Plane, result, 1.0 / speedToLbmScale, 4, 350);
        return Finish(doc, exportDirectory, result, grid, rectangle.Plane, mesh, sectioned, 0);
    }

    public static double SpeedAt(Outcome outcome, Point3d world)
    {
        outcome.Plane.ClosestParameter(world, out var x, out var y);
        // A point outside the grid gives an index outside the Speed array, which throws.
        var i = (int)Math.Floor((x - outcome.Grid.MinX) / outcome.Grid.Dx);
        var j = (int)Math.Floor((y - outcome.Grid.MinY) / outcome.Grid.Dy);
        return outcome.Result.Speed[i, j];
    }

    private static (List<Brep> Breps, Rectangle3d Rectangle, Vector3d Flow, double WindSpeed) Tunnel(RhinoDoc doc, Vector3d flow)
    {
        var breps = doc.Objects.GetObjectList(ObjectType.Brep).Select(obj => (Brep)obj.Geometry).ToList();
        // For flow (0, -1, 0), the cross product of Z with the flow is (1, 0, 0), so "side" points
        // along +X.
        var side = Vector3d.CrossProduct(Vector3d.ZAxis, flow);
        var box = breps[0].GetBoundingBox(true);
        var corners = box.GetCorners().Select(p => new Vector3d(p.X, p.Y, 0)).ToList();
        var height = box.Max.Z - box.Min.Z;
        // For the 10 x 10 x 20 box, the flow coordinate -y runs from -10 to 0. So sStart = -10 -
        // 20 = -30 and sEnd = 0 + 3 * 20 = 60, a length of 90.
        var sStart = corners.Min(p => p * flow) - height;
        var sEnd = corners.Max(p => p * flow) + (3 * height);
        // The side coordinate x runs from 0 to 10, so the span is -20..30, a width of 50.
        var tStart = corners.Min(p => p * side) - height;
        var tEnd = corners.Max(p => p * side) + height;
        // The origin is (0, 30, 0) + (-20, 0, 0) = (-20, 30, 0). World (5, 25) is therefore at
        // plane x 5 (upstream), and (5, -8) is at plane x 38, behind the box's plane x 20..30.
        var plane = new Plane(Point3d.Origin + (flow * sStart) + (side * tStart), flow, side);
        var rectangle = new Rectangle3d(plane, new Interval(0, sEnd - sStart), new Interval(0, tEnd - tStart));
        // The height passed for the speed is the box height, but never less than 10.
        var windSpeed = GradientWindProfile.EvaluateSpeed(5.0, Math.Max(height, 10.0), GradientWindProfile.GetExponent(AshraeTerrainCategory.C));
        return (breps, rectangle, flow, windSpeed);
    }

    private static (BoundaryMapping Boundary, double InletX, double InletY, double DisplayScale) Inlet(Plane plane, Vector3d flow, double windSpeed)
    {
        var dotX = flow * plane.XAxis;
        var dotY = flow * plane.YAxis;
        // The wind speed is scaled so that it becomes 0.06 lattice units; the 1e-9 floor prevents
        // division by zero.
        var toLbm = 0.06 / Math.Max(windSpeed, 1e-9);
        // Tunnel's plane has its X axis along the flow, so dotX = 1 and dotY = 0. This gives an
        // inlet of (0.06, 0) and a display scale of windSpeed / 0.06.
        return (BoundaryMapper.FromWind(dotX, dotY), dotX * windSpeed * toLbm, dotY * windSpeed * toLbm, 1.0 / toLbm);
    }

    private static void BuildLegend(RhinoDoc doc)
    {
        VisualizationObjectLocator.DeleteLegendObjects(doc);
        // The legend needs the mesh that was just added; its user strings supply the speed range.
        Assert.True(VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var meshObject, out _));
        var bounds = VisualizationObjectLocator.GetVisualizationBounds(doc, meshObject!);
        var options = new LegendOptions
        {
            MinValue = double.Parse(meshObject!.Attributes.GetUserString("SpeedMin"), CultureInfo.InvariantCulture),
            MaxValue = double.Parse(meshObject.Attributes.GetUserString("SpeedMax"), CultureInfo.InvariantCulture),
            ColorMapPreset = ColorMapPreset.Velocity2,
        };
        // The legend is 82% of the visualization height and sits 2 units to the right of it. The
        // third argument is one eighteenth of that height.
        var legendHeight = (bounds.Max.Y - bounds.Min.Y) * 0.82;
        LegendBuilder.Build(doc, new Point3d(bounds.Max.X + 2.0, bounds.Min.Y, bounds.Min.Z), legendHeight / 18.0, legendHeight, options);
    }

    private static Outcome Finish(RhinoDoc doc, string exportDirectory, LbmResult result, SimulationGrid grid, Plane plane, VelocityMeshBuildResult mesh, IReadOnlyList<Curve> obstacles, int snapshots)
    {
        // One attributes object serves all obstacle curves; each AddCurve stores its own copy.
        var boundaryAttributes = new ObjectAttributes { Name = "FastWind_SolidBoundary" };
        boundaryAttributes.SetUserString("ResultType", "SolidBoundary");
        foreach (var obstacle in obstacles)
        {
            doc.Objects.AddCurve(obstacle, boundaryAttributes);
        }

        var export = new ResultExportService(exportDirectory).Export(mesh.ExportDataset);
        var report = new StringWriter();
        // The reporter writes each line through WriteLine into the StringWriter, so Report holds
        // the same text the command prints.
        Run2dLbmCommand.CommandExportReporter.Report(UiLanguage.English, export, report.WriteLine);
        return new Outcome(result, grid, plane, export, report.ToString(), snapshots);
    }
}
