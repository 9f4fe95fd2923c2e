using System.Globalization;
using System.Text;

namespace LbmCore.Export;

public static class ResultExportPaths
{
    public static string GetBaseDirectory()
    {
        // DoNotVerify returns the path even when the folder does not exist yet.
        // ResultExportService creates it before writing.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "FastWind", "Results");
    }
}

public sealed class ResultExportOutcome
{
    public bool Success { get; init; }

    public string? CsvPath { get; init; }

    public string? VtkPath { get; init; }

    public string? FailureReason { get; init; }
}

// Writes a velocity dataset as CSV and as legacy ASCII VTK polydata.
public sealed class ResultExportService
{
    private readonly string _directory;

    public ResultExportService(string directory)
    {
        _directory = directory;
    }

    public ResultExportOutcome Export(LbmExportDataset dataset)
    {
        return Write(dataset, "FastWind_Result");
    }

    public ResultExportOutcome Export(LbmExportDataset dataset, int iteration)
    {
        // D6 pads the iteration to six digits so snapshot names sort in order. For example, 42
        // becomes FastWind_Snapshot_000042.
        return Write(dataset, "FastWind_Snapshot_" + iteration.ToString("D6", CultureInfo.InvariantCulture));
    }

    private ResultExportOutcome Write(LbmExportDataset dataset, string baseName)
    {
        // An empty point list returns a failure before any directory or file is touched.
        if (dataset.Points.Count == 0)
        {
            return new ResultExportOutcome { FailureReason = "The result dataset is empty." };
        }

        try
        {
            Directory.CreateDirectory(_directory);
            var csvPath = Path.Combine(_directory, baseName + ".csv");
            var vtkPath = Path.Combine(_directory, baseName + ".vtk");
            // The CSV is written before the VTK. If the VTK write fails, the CSV stays on disk
            // while the outcome reports failure with no paths. Existing files with the same base
            // name are overwritten.
            File.WriteAllText(csvPath, BuildCsv(dataset));
            File.WriteAllText(vtkPath, BuildVtk(dataset));
            return new ResultExportOutcome { Success = true, CsvPath = csvPath, VtkPath = vtkPath };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ResultExportOutcome { FailureReason = ex.Message };
        }
    }

    private static string BuildCsv(LbmExportDataset dataset)
    {
        var builder = new StringBuilder();
        builder.AppendLine("x,y,z,speed,vx,vy,vz");
        foreach (var point in dataset.Points)
        {
            builder.AppendLine(string.Join(",", Format(point.X), Format(point.Y), Format(point.Z), Format(point.Speed), Format(point.VelocityX), Format(point.VelocityY), Format(point.VelocityZ)));
        }

        return builder.ToString();
    }

    private static string BuildVtk(LbmExportDataset dataset)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# vtk DataFile Version 3.0");
        builder.AppendLine("FastWind velocity result");
        builder.AppendLine("ASCII");
        builder.AppendLine("DATASET POLYDATA");
        builder.AppendLine($"POINTS {dataset.Points.Count} double");
        foreach (var point in dataset.Points)
        {
            builder.AppendLine(string.Join(" ", Format(point.X), Format(point.Y), Format(point.Z)));
        }

        var size = 0;
        foreach (var face in dataset.Faces)
        {
            // The POLYGONS size counts every index written, including each row's leading vertex
            // count. For example, two triangles give 2 * (3 + 1) = 8.
            size += face.VertexIndices.Length + 1;
        }

        builder.AppendLine($"POLYGONS {dataset.Faces.Count} {size}");
        foreach (var face in dataset.Faces)
        {
            builder.AppendLine(face.VertexIndices.Length + " " + string.Join(" ", face.VertexIndices));
        }

        // Point data must follow the polygons. Speed and velocity rows are written in the same
        // order as the POINTS rows.
        builder.AppendLine($"POINT_DATA {dataset.Points.Count}");
        builder.AppendLine("SCALARS speed double 1");
        builder.AppendLine("LOOKUP_TABLE default");
        foreach (var point in dataset.Points)
        {
            builder.AppendLine(Format(point.Speed));
        }

        builder.AppendLine("VECTORS velocity double");
        foreach (var point in dataset.Points)
        {
            builder.AppendLine(string.Join(" ", Format(point.VelocityX), Format(point.VelocityY), Format(point.VelocityZ)));
        }

        return builder.ToString();
    }

    private static string Format(double value)
    {
        // "R" round-trips the double. The invariant culture keeps '.' as the decimal mark, so a
        // comma-decimal locale cannot break the CSV columns.
        return value.ToString("R", CultureInfo.InvariantCulture);
    }
}

public static class ResultExportReportLines
{
    /// <summary>
    /// A failure yields one line and a success yields two. The chinese flag only switches the
    /// language.
    /// </summary>
    public static IReadOnlyList<string> Create(bool chinese, ResultExportOutcome outcome)
    {
        if (!outcome.Success)
        {
            return [(chinese ? "结果导出失败：" : "Result export failed: ") + outcome.FailureReason];
        }

        return
        [
            (chinese ? "结果 CSV 已保存：" : "Result CSV saved: ") + outcome.CsvPath,
            (chinese ? "结果 VTK 已保存：" : "Result VTK saved: ") + outcome.VtkPath
        ];
    }
}
