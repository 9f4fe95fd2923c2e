/*
 * Drives the plug-in's commands through HostSession and its scripted console. Each solve command
 * must stop at the licence gate, because the refusing server knows no key. The Jobs helpers then
 * repeat each command's work past the gate, and the tests check the document's velocity mesh,
 * legend and streamlines, finite speeds, export files, and slower flow behind the box than
 * upstream. Other tests answer the legend and licence text dialogs and check where the gate
 * points.
 */
using LbmCore.Model;
using LbmCore.Solver;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLbmPlugin.Visualization;

namespace FastWind.Tests;

[Collection("Console")]
public class JobTests
{
    private static string ExportDirectory() => Directory.CreateTempSubdirectory("fastwind-results-").FullName;

    [Theory]
    [InlineData("FastWind")]
    [InlineData("FastWindLES")]
    [InlineData("FastWindSection")]
    public void SolveCommandStopsAtTheLicenceGate(string command)
    {
        var session = new HostSession();

        // The answers give a language, an export folder and blank lines for any later prompts.
        var output = HostSession.Run(command, "English\n" + ExportDirectory() + "\n\n\n\n");

        Assert.Contains("[License] No local license found.", output);
        Assert.Contains("[License] MachineCode: " + session.Plugin.LicenseGate.GetMachineCode(), output);
        Assert.Contains("Run FastWindLicense", output);
        Assert.DoesNotContain("Select building Breps", output);
        // No velocity mesh in the document shows that the command never reached the solver.
        Assert.False(VisualizationObjectLocator.TryGetLatestVelocityMesh(session.Doc, out _, out _));
    }

    private static void AssertVisualized(HostSession session, Jobs.Outcome outcome)
    {
        Assert.True(VisualizationObjectLocator.TryGetLatestVelocityMesh(session.Doc, out _, out var mesh));
        Assert.True(mesh!.Vertices.Count > 0 && mesh.VertexColors.Count == mesh.Vertices.Count);
        Assert.NotEmpty(VisualizationObjectLocator.GetLegendObjects(session.Doc));
        Assert.NotEmpty(VisualizationObjectLocator.GetStreamlineObjects(session.Doc));
        // Speed is a two-dimensional array, so Cast flattens it so that every cell is checked.
        Assert.All(outcome.Result.Speed.Cast<double>(), speed => Assert.True(double.IsFinite(speed)));
        Assert.True(outcome.Export.Success);
        Assert.True(File.Exists(outcome.Export.CsvPath) && File.Exists(outcome.Export.VtkPath));
        Assert.Contains("Result CSV saved: " + outcome.Export.CsvPath, outcome.Report);
    }

    [Fact]
    public void FastWindBehindTheGateShowsTheFlowAroundTheBox()
    {
        var session = new HostSession();

        var outcome = Jobs.FastWind(session.Doc, ExportDirectory());

        AssertVisualized(session, outcome);
        // The wind flows towards -Y. (5, 25, 0) is therefore upstream of the box, which spans y
        // 0..10, and (5, -8, 0) lies in its wake; the wake must be under 60% of the upstream
        // speed.
        Assert.True(Jobs.SpeedAt(outcome, new Point3d(5, -8, 0)) < 0.6 * Jobs.SpeedAt(outcome, new Point3d(5, 25, 0)));
    }

    [Fact]
    public void FastWindLesBehindTheGateSolvesTheRefinedGrid()
    {
        var session = new HostSession();

        var outcome = Jobs.FastWindLes(session.Doc, ExportDirectory());

        AssertVisualized(session, outcome);
        // With 600 iterations and a SnapshotStride of 300, the callback must export exactly two
        // snapshots successfully.
        Assert.Equal(2, outcome.SnapshotFiles);
        Assert.True(Jobs.SpeedAt(outcome, new Point3d(5, -8, 0)) < 0.6 * Jobs.SpeedAt(outcome, new Point3d(5, 25, 0)));
    }

    [Fact]
    public void FastWindSectionBehindTheGateSolvesTheVerticalSection()
    {
        var session = new HostSession();

        var outcome = Jobs.FastWindSection(session.Doc, ExportDirectory());

        AssertVisualized(session, outcome);
        // In the section, the flow runs along +X from the inlet at x = -20. So (-17, 5, 10) is
        // near the inlet, and (13, 5, 5) is 3 units behind the box's back face at x = 10.
        Assert.True(Jobs.SpeedAt(outcome, new Point3d(13, 5, 5)) < 0.6 * Jobs.SpeedAt(outcome, new Point3d(-17, 5, 10)));
    }

    [Fact]
    public void CompositeStreamlinesStopAtAWallOneShortCellHigh()
    {
        // No refinement block and background cells five times shorter than wide; the flow goes up into a wall at 2.0 <= y < 2.2.
        var doc = RhinoDoc.CreateHeadless(null);
        // Twenty rows over a height of 4 make each row 0.2 high, so row 10 is the wall band. Three
        // columns over a width of 3 make each column 1 wide.
        var grid = new SimulationGrid(3, 20, 0, 0, 3, 4);
        var result = new LbmResult { Ux = new double[3, 20], Uy = new double[3, 20], MinSpeed = 1, MaxSpeed = 1 };
        for (var i = 0; i < 3; i++)
        {
            grid.IsSolid[i, 10] = true;
            for (var j = 0; j < 20; j++)
            {
                result.Uy[i, j] = 1;
            }
        }

        StreamlineBuilder.BuildComposite(doc, new CompositeGrid(grid, []), result, [], new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis), 1, 1, 100);

        var streamlines = VisualizationObjectLocator.GetStreamlineObjects(doc);
        Assert.NotEmpty(streamlines);
        // Each streamline must lie wholly below or wholly above the wall band; none may cross it.
        Assert.All(streamlines, obj => Assert.True(obj.Geometry.GetBoundingBox(true).Max.Y < 2.0 || obj.Geometry.GetBoundingBox(true).Min.Y > 2.2));
    }

    [Fact]
    public void LegendWithoutAVelocityMeshSaysToRunFastWindFirst()
    {
        _ = new HostSession();

        Assert.Contains("No FastWind velocity mesh found. Run FastWind first.", HostSession.Run("FastWindLegend", string.Empty));
    }

    [Fact]
    public void LegendDialogInContourModeRecoloursTheMeshAndAddsContours()
    {
        var session = new HostSession();
        Jobs.FastWind(session.Doc, ExportDirectory());
        VisualizationObjectLocator.TryGetLatestVelocityMesh(session.Doc, out _, out var before);
        var colorsBefore = Enumerable.Range(0, before!.VertexColors.Count).Select(i => before.VertexColors[i]).ToList();

        // Field 12 is the segment count (see the refusal test below), set here to 8. The answers
        // end with 15.
        var output = HostSession.Run("FastWindLegend", "4=2\n6=1\n12=8\n15\n");

        Assert.Contains("FastWind legend updated.", output);
        Assert.True(VisualizationObjectLocator.TryGetLatestVelocityMesh(session.Doc, out var meshObject, out var after));
        Assert.NotEqual(colorsBefore, Enumerable.Range(0, after!.VertexColors.Count).Select(i => after.VertexColors[i]).ToList());
        Assert.Equal(LegendDisplayMode.Contour.ToString(), meshObject!.Attributes.GetUserString("LegendDisplayMode"));
        var legend = VisualizationObjectLocator.GetLegendObjects(session.Doc);
        Assert.Contains(legend, obj => obj.Attributes.GetUserString("LegendRole") == "Contour" && obj.Geometry is Curve);
        Assert.Contains(legend, obj => obj.Attributes.GetUserString("LegendRole") == "Mesh");
        var title = (TextEntity)legend.Single(obj => obj.Attributes.GetUserString("LegendRole") == "Title").Geometry;
        var subtitle = (TextEntity)legend.Single(obj => obj.Attributes.GetUserString("LegendRole") == "Subtitle").Geometry;
        // The subtitle sits higher than the title by more than one text height of the title's
        // dimension style, so the two never overlap.
        Assert.True(subtitle.Plane.Origin.Y - title.Plane.Origin.Y > session.Doc.DimStyles.FindId(title.DimensionStyleId)!.TextHeight);
    }

    [Fact]
    public void LegendDialogRefusesOneSegmentAndStaysOpen()
    {
        var session = new HostSession();
        Jobs.FastWind(session.Doc, ExportDirectory());

        // A segment count of 1 is refused. The blank line that follows ends the dialog without
        // updating the legend.
        var output = HostSession.Run("FastWindLegend", "12=1\n15\n\n");

        Assert.Contains("Segment count must be an integer >= 2.", output);
        // The settings header appears three times, meaning the dialog is printed again after the
        // refused entry.
        Assert.Equal(3, output.Split("== Legend Settings ==").Length - 1);
        Assert.DoesNotContain("FastWind legend updated.", output);
    }

    [Fact]
    public void LicenseDialogShowsImportsSyncsAndAsksForTheTrialEmail()
    {
        var session = new HostSession();

        var output = HostSession.Run("FastWindLicense", "11= abc-123 \n1=2\n13\n14\n6=\n12\n\n");

        Assert.Contains("[3] TextBox: " + session.Plugin.LicenseGate.GetMachineCode(), output);
        Assert.Contains("No local license found.", output);
        Assert.Contains("[License] License key saved.", output);
        Assert.Contains("\"licenseKey\": \"ABC-123\"", File.ReadAllText(session.Plugin.LicenseGate.GetLicenseFilePath()));
        // The sync failure repeats the message the refusing server returns for validate requests.
        Assert.Contains("[License] Sync failed: License key was not found on this server.", output);
        // The email field (6) is set to nothing, so the trial request stops before reaching the
        // server.
        Assert.Contains("[License] Trial email is required.", output);
    }

    [Fact]
    public void PluginLoadPointsTheGateAtTheConfiguredServer()
    {
        var session = new HostSession(withBox: false);

        Assert.Equal(HostSession.ServerBaseUrl, session.Plugin.LicenseGate.GetServerBaseUrl());
        // The licence file sits under the session folder because the session set XDG_CONFIG_HOME
        // to that folder.
        Assert.StartsWith(session.Folder, session.Plugin.LicenseGate.GetLicenseFilePath());
    }
}
