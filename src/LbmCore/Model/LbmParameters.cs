using LbmCore.Solver;

namespace LbmCore.Model;

public enum CollisionModel
{
    Bgk,
    Mrt,
    RegularizedBgk
}

public enum InletBoundaryModel
{
    Equilibrium,
    PowerLawProfile
}

public enum OutflowBoundaryModel
{
    ZeroGradient,
    NonEquilibriumExtrapolation,
    FixedDensity,
    NeumannP0,
    ConvectiveRelaxation,
    ConvectiveOutflow
}

/// <summary>
/// For refinement runs, CompositeLbmSolver copies these values field by field into per-session
/// parameters. A new property must be added there too, or the sessions will not see it.
/// </summary>
public sealed class LbmParameters
{
    public double RelaxationTime { get; set; } = 0.6;

    public int MaxIterations { get; set; } = 5000;

    /// <summary>
    /// The composite solver also compares the fine residual and the interface mismatch against this
    /// threshold.
    /// </summary>
    public double ResidualThreshold { get; set; } = 1e-5;

    public double InletVelocityX { get; set; }

    public double InletVelocityY { get; set; }

    // Velocity at an inlet cell (side, i, j); null uses InletVelocityX/Y everywhere.
    public Func<DomainSide, int, int, (double Ux, double Uy)>? InletProfile { get; set; }

    public CollisionModel CollisionModel { get; set; } = CollisionModel.Bgk;

    public InletBoundaryModel InletBoundary { get; set; } = InletBoundaryModel.Equilibrium;

    public OutflowBoundaryModel OutflowBoundary { get; set; } = OutflowBoundaryModel.ZeroGradient;

    public double OutflowDensity { get; set; } = 1.0;

    public bool BounceBack { get; set; } = true;

    public bool EnableSpongeLayer { get; set; }

    public int SpongeLayerThickness { get; set; }

    public double SpongeLayerStrength { get; set; }

    public bool EnableDiagnostics { get; set; }

    /// <summary>
    /// The composite solver treats values below 1 as 1. It reports at iterations 1, 1 + stride, 1 +
    /// 2 * stride, and so on.
    /// </summary>
    public int DiagnosticsStride { get; set; } = 1;

    public Action<LbmDiagnostics>? DiagnosticsCallback { get; set; }

    public Func<bool>? ShouldCancel { get; set; }

    public bool EnableParallel { get; set; }

    public int ParallelThreadCount { get; set; }

    /// <summary>
    /// Zero or a negative value disables snapshots.
    /// </summary>
    public int SnapshotStride { get; set; }

    public Action<LbmResult, int>? SnapshotCallback { get; set; }

    public Action<CompositeSolveResult, int>? CompositeSnapshotCallback { get; set; }
}
