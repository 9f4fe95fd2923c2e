namespace LbmCore.Export;

public sealed class LbmExportPoint
{
    public LbmExportPoint(double x, double y, double z, double speed, double velocityX, double velocityY, double velocityZ)
    {
        X = x;
        Y = y;
        Z = z;
        Speed = speed;
        VelocityX = velocityX;
        VelocityY = velocityY;
        VelocityZ = velocityZ;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double Speed { get; }

    public double VelocityX { get; }

    public double VelocityY { get; }

    public double VelocityZ { get; }
}

/// <summary>
/// VertexIndices go straight into the VTK POLYGONS rows, so each entry must be a valid index into
/// the dataset's Points list. The constructor keeps the array reference it was given.
/// </summary>
public sealed class LbmExportFace
{
    public LbmExportFace(int[] vertexIndices, double speed, double velocityX, double velocityY, double velocityZ)
    {
        VertexIndices = vertexIndices;
        Speed = speed;
        VelocityX = velocityX;
        VelocityY = velocityY;
        VelocityZ = velocityZ;
    }

    public int[] VertexIndices { get; }

    public double Speed { get; }

    public double VelocityX { get; }

    public double VelocityY { get; }

    public double VelocityZ { get; }
}

/// <summary>
/// Points and Faces are stored by reference. The exporter needs at least one point, but Faces may
/// be empty.
/// </summary>
public sealed class LbmExportDataset
{
    public LbmExportDataset(IReadOnlyList<LbmExportPoint> points, IReadOnlyList<LbmExportFace> faces)
    {
        Points = points;
        Faces = faces;
    }

    public IReadOnlyList<LbmExportPoint> Points { get; }

    public IReadOnlyList<LbmExportFace> Faces { get; }
}
