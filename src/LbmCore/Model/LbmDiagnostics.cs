namespace LbmCore.Model;

/// <summary>
/// In the composite solve, the density and speed figures cover only fluid cells of the background
/// grid. MinRho and MaxRho are 0 when there are none.
/// </summary>
public sealed class LbmDiagnostics
{
    public int Iteration { get; set; }

    public double MinRho { get; set; }

    public double MaxRho { get; set; }

    public double MaxSpeed { get; set; }

    public double AvgSpeed { get; set; }

    public double CompositeResidual { get; set; }

    public double CoarseResidual { get; set; }

    public double FineResidual { get; set; }

    public double InterfaceMismatch { get; set; }
}
