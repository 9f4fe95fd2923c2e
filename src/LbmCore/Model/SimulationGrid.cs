namespace LbmCore.Model;

public sealed class SimulationGrid
{
    public SimulationGrid(int nx, int ny, double minX, double minY, double maxX, double maxY, int solidMaskDivisions = 4)
    {
        Nx = nx;
        Ny = ny;
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        // Dx and Dy are cell widths. For example, 0..10 with nx = 20 gives Dx = 0.5. When nx or ny
        // is zero the width becomes infinite, or NaN for a zero-size extent.
        Dx = (maxX - minX) / nx;
        Dy = (maxY - minY) / ny;
        SolidMaskDivisions = solidMaskDivisions;
        IsSolid = new bool[nx, ny];
        SolidFraction = new double[nx, ny];
        SolidMask = new int[nx, ny];
    }

    public int Nx { get; }

    public int Ny { get; }

    public double MinX { get; }

    public double MinY { get; }

    public double MaxX { get; }

    public double MaxY { get; }

    public double Dx { get; }

    public double Dy { get; }

    public bool[,] IsSolid { get; }

    public double[,] SolidFraction { get; }

    // Bit n of a cell is its sub-cell n, counted row by row over SolidMaskDivisions x SolidMaskDivisions.
    public int[,] SolidMask { get; }

    public int SolidMaskDivisions { get; }

    /// <summary>
    /// The result is the centre, not the corner. With MinX = 0 and Dx = 0.5, cell 0 is centred at
    /// 0.25.
    /// </summary>
    public (double x, double y) CellCenter(int i, int j)
    {
        return (MinX + ((i + 0.5) * Dx), MinY + ((j + 0.5) * Dy));
    }
}
