/*
 * Carries velocity and density samples for the four edges of a refinement block. The composite
 * solver fills Left and Right with one sample per fine row and Bottom and Top with one per fine
 * column, then blends two such fields in time.
 */
namespace LbmCore.Solver;

public sealed class RefinementBoundarySample
{
    /// <summary>
    /// Arguments come in the order ux, uy, rho, with density last.
    /// </summary>
    public RefinementBoundarySample(double ux, double uy, double rho)
    {
        Ux = ux;
        Uy = uy;
        Rho = rho;
    }

    public double Ux { get; }

    public double Uy { get; }

    public double Rho { get; }
}

public sealed class RefinementBoundaryField
{
    public RefinementBoundaryField(
        IReadOnlyList<RefinementBoundarySample> left,
        IReadOnlyList<RefinementBoundarySample> right,
        IReadOnlyList<RefinementBoundarySample> bottom,
        IReadOnlyList<RefinementBoundarySample> top)
    {
        Left = left;
        Right = right;
        Bottom = bottom;
        Top = top;
    }

    public IReadOnlyList<RefinementBoundarySample> Left { get; }

    public IReadOnlyList<RefinementBoundarySample> Right { get; }

    public IReadOnlyList<RefinementBoundarySample> Bottom { get; }

    public IReadOnlyList<RefinementBoundarySample> Top { get; }
}
