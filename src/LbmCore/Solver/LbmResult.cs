/*
 * Output of one solve: per-cell velocity components, speed and solid mask, plus iteration count,
 * final residual and speed range.
 */
namespace LbmCore.Solver;

public sealed class LbmResult
{
    public double[,] Ux { get; set; } = new double[0, 0];

    public double[,] Uy { get; set; } = new double[0, 0];

    public double[,] Speed { get; set; } = new double[0, 0];

    public bool[,] IsSolid { get; set; } = new bool[0, 0];

    public int Iterations { get; set; }

    public double Residual { get; set; }

    public double MinSpeed { get; set; }

    public double MaxSpeed { get; set; }
}
