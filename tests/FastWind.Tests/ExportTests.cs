/*
 * Tests ResultExportService on a dataset of six points and two faces. They check the header, rows
 * and count of the CSV and the legacy VTK POLYDATA sections it writes, and that exports with
 * different iteration numbers go to different files. They also check that an unwritable folder or
 * an empty dataset gives an unsuccessful outcome, which the report turns into one failure line.
 */
using LbmCore.Export;

namespace FastWind.Tests;

public class ExportTests
{
    private static LbmExportDataset TwoFaces()
    {
        var points = new List<LbmExportPoint>();
        for (var i = 0; i < 6; i++)
        {
            // Point i sits at x = i % 3, y = i / 3, which makes a 3 by 2 lattice, and its speed is
            // 2 + i.
            points.Add(new LbmExportPoint(i % 3, i / 3, 0.5, 2.0 + i, 1.0, -0.25, 0.0));
        }

        return new LbmExportDataset(points, [new LbmExportFace([0, 1, 4, 3], 2.5, 1.0, -0.25, 0.0), new LbmExportFace([1, 2, 5], 3.5, 1.0, -0.25, 0.0)]);
    }

    [Fact]
    public void ExportWritesCsvAndVtk()
    {
        var directory = Path.Combine(Path.GetTempPath(), "fastwind-export-" + Guid.NewGuid().ToString("N"));

        var outcome = new ResultExportService(directory).Export(TwoFaces());

        Assert.True(outcome.Success);
        var csv = File.ReadAllLines(outcome.CsvPath!);
        Assert.Equal("x,y,z,speed,vx,vy,vz", csv[0]);
        Assert.Equal(7, csv.Length);
        // Row 0 is the header, so csv[5] is point i = 4: x = 4 % 3 = 1, y = 4 / 3 = 1, speed = 2 +
        // 4 = 6.
        Assert.Equal("1,1,0.5,6,1,-0.25,0", csv[5]);
        var vtk = File.ReadAllText(outcome.VtkPath!);
        Assert.Contains("DATASET POLYDATA", vtk);
        Assert.Contains("POINTS 6 double", vtk);
        // The size 9 counts each face's vertex count plus its indices: (1 + 4) + (1 + 3).
        Assert.Contains("POLYGONS 2 9\n4 0 1 4 3\n3 1 2 5\n", vtk.Replace("\r\n", "\n"));
        Assert.Contains("POINT_DATA 6", vtk);
        Assert.Contains("VECTORS velocity double", vtk);
        Assert.Equal(["Result CSV saved: " + outcome.CsvPath, "Result VTK saved: " + outcome.VtkPath], ResultExportReportLines.Create(false, outcome));
    }

    [Fact]
    public void SnapshotsOfTwoIterationsAreTwoFiles()
    {
        var directory = Path.Combine(Path.GetTempPath(), "fastwind-export-" + Guid.NewGuid().ToString("N"));
        var service = new ResultExportService(directory);

        var first = service.Export(TwoFaces(), 100);
        var second = service.Export(TwoFaces(), 200);

        Assert.NotEqual(first.CsvPath, second.CsvPath);
        Assert.True(File.Exists(first.VtkPath) && File.Exists(second.VtkPath));
        Assert.Contains("100", Path.GetFileName(first.CsvPath));
    }

    [Fact]
    public void UnwritableDirectoryOrEmptyDatasetIsAFailedOutcome()
    {
        // GetTempFileName creates a file, so a "results" folder beneath that path cannot be
        // created.
        var blocker = Path.GetTempFileName();

        var outcome = new ResultExportService(Path.Combine(blocker, "results")).Export(TwoFaces());
        var empty = new ResultExportService(Path.GetTempPath()).Export(new LbmExportDataset([], []));

        Assert.False(outcome.Success);
        Assert.False(empty.Success);
        var line = Assert.Single(ResultExportReportLines.Create(true, outcome));
        Assert.StartsWith("结果导出失败：", line);
    }
}
