/*
 * Checks the lattice-Boltzmann solvers on small channels with square solid blocks:
 * wind-to-boundary mapping, convergence with a visible wake, cancellation, stability under each
 * outflow model and a stiff collision setting, sponge-layer damping, composite refined grids and
 * the velocity residual. Channel builds the grids, AllFinite screens results for blow-up, and the
 * sponge test reaches a private method through reflection.
 */
using LbmCore.Model;
using LbmCore.Solver;

namespace FastWind.Tests;

public class SolverTests
{
    /// <summary>
    /// Builds an nx by ny grid spanning minX to minX + nx*dx and marks a blockSize square from
    /// (blockI, blockJ) fully solid; Channel(60, 30, 15, 13, 4) fills cells i 15 to 18, j 13 to 16.
    /// The block is not range-checked, so it must fit inside the grid or the array indexing throws.
    /// </summary>
    internal static SimulationGrid Channel(int nx, int ny, int blockI, int blockJ, int blockSize, double minX = 0, double minY = 0, double dx = 1)
    {
        var grid = new SimulationGrid(nx, ny, minX, minY, minX + (nx * dx), minY + (ny * dx));
        for (var i = blockI; i < blockI + blockSize; i++)
        {
            for (var j = blockJ; j < blockJ + blockSize; j++)
            {
                grid.IsSolid[i, j] = true;
                grid.SolidFraction[i, j] = 1.0;
            }
        }

        return grid;
    }

    /// <summary>
    /// A NaN or infinite value in any speed or in the residual means the run diverged.
    /// </summary>
    private static bool AllFinite(LbmResult result)
    {
        foreach (var value in result.Speed)
        {
            if (!double.IsFinite(value))
            {
                return false;
            }
        }

        return double.IsFinite(result.Residual);
    }

    [Theory]
    [InlineData(1.0, 0.2, DomainSide.Left, DomainSide.Right)]
    [InlineData(-1.0, 0.2, DomainSide.Right, DomainSide.Left)]
    [InlineData(0.2, 1.0, DomainSide.Bottom, DomainSide.Top)]
    [InlineData(0.2, -1.0, DomainSide.Top, DomainSide.Bottom)]
    public void BoundaryMapperPutsTheInletUpwind(double windX, double windY, DomainSide inflow, DomainSide outflow)
    {
        // The dominant wind component picks the inlet on the upwind side: (1, 0.2) is mostly +x so
        // inflow is Left, while (0.2, -1) is mostly -y so inflow is Top. The side walls are
        // expected to be open in every case.
        var mapping = BoundaryMapper.FromWind(windX, windY);

        Assert.Equal(inflow, mapping.Inflow);
        Assert.Equal(outflow, mapping.Outflow);
        Assert.Equal(BoundarySideBehavior.Open, mapping.WallABehavior);
    }

    [Fact]
    public void BoundaryMapperRejectsZeroWind()
    {
        // A zero wind vector has no direction, so no inlet can be chosen.
        Assert.Throws<ArgumentException>(() => BoundaryMapper.FromWind(0.0, 0.0));
    }

    [Fact]
    public void ChannelWithBlockConvergesWithAWake()
    {
        var grid = Channel(60, 30, 15, 13, 4);
        var parameters = new LbmParameters
        {
            MaxIterations = 4000,
            ResidualThreshold = 1e-5,
            InletVelocityX = 0.06,
            OutflowBoundary = OutflowBoundaryModel.NeumannP0
        };
        var calls = 0;

        // Counting callbacks confirms onIteration fires exactly once per reported iteration.
        var result = new D2Q9Solver().Solve(grid, parameters, BoundaryMapper.FromWind(1, 0), onIteration: (_, _, _) => calls++);

        Assert.True(AllFinite(result));
        Assert.True(result.Iterations < parameters.MaxIterations);
        Assert.True(result.Residual <= parameters.ResidualThreshold);
        Assert.Equal(result.Iterations, calls);
        // Cell (21, 15) is three cells behind the block at its height, and (21, 3) is at the same
        // x but well below it, so the wake must hold less than half the undisturbed speed.
        Assert.True(result.Speed[21, 15] < 0.5 * result.Speed[21, 3]);
    }

    [Fact]
    public void ShouldCancelStopsTheSolve()
    {
        // A cancel callback that is already true makes Solve throw instead of returning a partial
        // result.
        var parameters = new LbmParameters { InletVelocityX = 0.06, ShouldCancel = () => true };

        Assert.Throws<OperationCanceledException>(() => new D2Q9Solver().Solve(Channel(20, 10, 5, 3, 3), parameters, BoundaryMapper.FromWind(1, 0)));
    }

    [Theory]
    [InlineData(OutflowBoundaryModel.ZeroGradient)]
    [InlineData(OutflowBoundaryModel.NonEquilibriumExtrapolation)]
    [InlineData(OutflowBoundaryModel.FixedDensity)]
    [InlineData(OutflowBoundaryModel.NeumannP0)]
    public void EachOutflowModelStaysFinite(OutflowBoundaryModel outflow)
    {
        var parameters = new LbmParameters
        {
            MaxIterations = 1500,
            ResidualThreshold = 1e-12,
            InletVelocityX = 0.06,
            OutflowBoundary = outflow
        };

        var result = new D2Q9Solver().Solve(Channel(80, 40, 20, 18, 4), parameters, BoundaryMapper.FromWind(1, 0));

        Assert.Equal(1500, result.Iterations);
        Assert.True(AllFinite(result));
    }

    [Fact]
    public void OpenBoundariesStayFiniteWithRegularizedBgkAtLowRelaxationTime()
    {
        var grid = Channel(60, 30, 12, 9, 10);
        for (var i = 12; i < 22; i++)
        {
            grid.IsSolid[i, 19] = grid.IsSolid[i, 20] = true;
        }

        var parameters = new LbmParameters
        {
            MaxIterations = 1500,
            ResidualThreshold = 1e-12,
            RelaxationTime = 0.505,
            CollisionModel = CollisionModel.RegularizedBgk,
            InletVelocityX = 0.06,
            OutflowBoundary = OutflowBoundaryModel.ConvectiveOutflow,
            EnableParallel = true
        };

        var result = new D2Q9Solver().Solve(grid, parameters, BoundaryMapper.FromWind(1, 0));

        Assert.True(AllFinite(result));
        Assert.InRange(result.MaxSpeed, 0.06, 0.2);
    }

    [Fact]
    public void SpongeLayerDampsHardestAtTheOutflowEdgeAndFadesInward()
    {
        // A 4 x 1 row with every population at 1/9: rho 1, u 0, so the rest population is 1/3 below its equilibrium 4/9.
        var f = Enumerable.Repeat(1.0 / 9.0, 9 * 4).ToArray();
        var parameters = new LbmParameters { SpongeLayerThickness = 3, SpongeLayerStrength = 1.0 };
        // The method is private and static, so a rename or a change to its parameter list breaks
        // this test only at run time.
        var applySponge = typeof(D2Q9Solver).GetMethod("ApplySpongeLayerSoa", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        applySponge.Invoke(null, [DomainSide.Right, 4, 1, new bool[4], f, parameters, 4]);

        // The share of that gap left in each cell, inlet side first: the edge layer is fully relaxed.
        var remaining = f.Take(4).Select(rest => Math.Round((rest - (4.0 / 9.0)) / (-1.0 / 3.0), 3));
        // With a thickness of 3 at the Right edge, cell 0 is untouched and the damping ramps
        // linearly toward the outflow: 2/3, then 1/3, then 0 at the last cell.
        Assert.Equal([1.0, 0.667, 0.333, 0.0], remaining);
    }

    [Fact]
    public void CompositeSolveReturnsWithinMaxIterationsOnTheRefinedGrid()
    {
        var background = Channel(40, 20, 14, 8, 4);
        // The fine grid has 0.5 spacing from (11, 4), so it covers x 11 to 23 and y 4 to 14, and
        // its block at i 6 to 13, j 8 to 15 lands on x 14 to 18, y 8 to 12, the same area as the
        // background block.
        var fine = Channel(24, 20, 6, 8, 8, minX: 11, minY: 4, dx: 0.5);
        var composite = new CompositeGrid(background, [new RefinementBlock(11, 4, 23, 14, 1, 2, 11, 4, 22, 13, fine)]);
        var parameters = new LbmParameters
        {
            MaxIterations = 150,
            ResidualThreshold = 1e-4,
            InletVelocityX = 0.06,
            OutflowBoundary = OutflowBoundaryModel.ConvectiveOutflow
        };

        var result = new CompositeLbmSolver().Solve(composite, parameters, BoundaryMapper.FromWind(1, 0), onIteration: null);

        Assert.True(result.BackgroundResult.Iterations <= parameters.MaxIterations);
        // The stitched grid has twice the background resolution on each axis: 40 by 20 becomes 80
        // by 40.
        Assert.Equal(80, result.StitchedGrid.Nx);
        Assert.Equal(40, result.StitchedGrid.Ny);
        // Stitched cell (33, 19) is at x 16.5, y 9.5 in half-cell units, inside the block in both
        // grids.
        Assert.True(result.StitchedGrid.IsSolid[33, 19]);
        Assert.True(double.IsFinite(result.StitchedResult.MaxSpeed) && result.StitchedResult.MaxSpeed > 0.0);
    }

    [Fact]
    public void ConvergenceResidualIsTheSameSerialAndParallel()
    {
        // A fixed seed keeps the random fields, and so the residual, the same on every run.
        var random = new Random(7);
        var prevUx = new double[9, 5];
        var prevUy = new double[9, 5];
        var ux = new double[9, 5];
        var uy = new double[9, 5];
        var solid = new bool[9, 5];
        for (var i = 0; i < 9; i++)
        {
            for (var j = 0; j < 5; j++)
            {
                prevUx[i, j] = random.NextDouble();
                prevUy[i, j] = random.NextDouble();
                ux[i, j] = random.NextDouble();
                uy[i, j] = random.NextDouble();
                solid[i, j] = (i + j) % 4 == 0;
            }
        }

        var serial = ConvergenceChecker.ComputeVelocityResidual(prevUx, prevUy, ux, uy, solid);
        var parallel = ConvergenceChecker.ComputeVelocityResidual(prevUx, prevUy, ux, uy, solid, enableParallel: true);

        Assert.True(serial > 0.0);
        // Parallel summation can add terms in a different order, so the results are compared to 12
        // decimal places rather than bit for bit.
        Assert.Equal(serial, parallel, 12);
    }
}
