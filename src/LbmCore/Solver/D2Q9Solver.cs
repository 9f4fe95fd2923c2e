/*
 * Runs a two-dimensional, nine-velocity lattice Boltzmann flow solver over a grid of solid and
 * fluid cells. An LbmSolverSession owns one flat state object. Each Step copies the old velocity,
 * collides, streams into a second buffer, applies outer-edge conditions to that buffer, swaps the
 * buffers and rebuilds density and velocity. It then scores the step by the RMS velocity change.
 * Edges come either from a BoundaryMapping (inlet, outflow and two side behaviours, with an
 * optional sponge layer) or from a RefinementBoundaryField of sampled values, and Step applies
 * only one of the two. A parallel set of helpers runs the same steps on [k, i, j] arrays, and
 * every step shares the lattice tables and Equilibrium.
 */
using LbmCore.Model;

namespace LbmCore.Solver;

/// <summary>
/// Holds only static lattice tables and helpers, so one instance can create any number of
/// independent sessions.
/// </summary>
public sealed class D2Q9Solver
{
    /// <summary>
    /// Lattice direction k has the integer offset (Ex[k], Ey[k]): 0 is rest, 1 to 4 are +x, +y, -x,
    /// -y, and 5 to 8 are the diagonals (1,1), (-1,1), (-1,-1), (1,-1).
    /// </summary>
    private static readonly int[] Ex = [0, 1, 0, -1, 0, 1, -1, -1, 1];
    private static readonly int[] Ey = [0, 0, 1, 0, -1, 1, 1, -1, -1];
    /// <summary>
    /// Opposite[k] is the direction with negated offset, for example 1 (+x) pairs with 3 (-x) and 5
    /// (1,1) with 7 (-1,-1); streaming and wall rules rely on this pairing.
    /// </summary>
    private static readonly int[] Opposite = [0, 3, 4, 1, 2, 7, 8, 5, 6];
    /// <summary>
    /// Standard D2Q9 weights: 4/9 for rest, 1/9 for the four axis directions and 1/36 for the
    /// diagonals, which sum to exactly 1 so Equilibrium at zero velocity returns rho split by
    /// weight.
    /// </summary>
    private static readonly double[] W =
    [
        4.0 / 9.0,
        1.0 / 9.0, 1.0 / 9.0, 1.0 / 9.0, 1.0 / 9.0,
        1.0 / 36.0, 1.0 / 36.0, 1.0 / 36.0, 1.0 / 36.0
    ];

    /// <summary>
    /// Maps the nine populations of one cell to nine moments. Row 0 is density, rows 3 and 5 are x
    /// and y momentum, and the other rows are the higher moments that the MRT collision relaxes;
    /// column order matches the Ex/Ey direction order.
    /// </summary>
    private static readonly double[,] M =
    {
        { 1, 1, 1, 1, 1, 1, 1, 1, 1 },
        { -4, -1, -1, -1, -1, 2, 2, 2, 2 },
        { 4, -2, -2, -2, -2, 1, 1, 1, 1 },
        { 0, 1, 0, -1, 0, 1, -1, -1, 1 },
        { 0, -2, 0, 2, 0, 1, -1, -1, 1 },
        { 0, 0, 1, 0, -1, 1, 1, -1, -1 },
        { 0, 0, -2, 0, 2, 1, 1, -1, -1 },
        { 0, 1, -1, 1, -1, 0, 0, 0, 0 },
        { 0, 0, 0, 0, 0, 1, -1, 1, -1 }
    };

    /// <summary>
    /// Inverse of M, used to turn relaxed moments back into populations; M and Minv must be changed
    /// together or collisions stop conserving mass and momentum.
    /// </summary>
    private static readonly double[,] Minv =
    {
        { 1.0 / 9.0, -1.0 / 9.0, 1.0 / 9.0, 0, 0, 0, 0, 0, 0 },
        { 1.0 / 9.0, -1.0 / 36.0, -1.0 / 18.0, 1.0 / 6.0, -1.0 / 6.0, 0, 0, 1.0 / 4.0, 0 },
        { 1.0 / 9.0, -1.0 / 36.0, -1.0 / 18.0, 0, 0, 1.0 / 6.0, -1.0 / 6.0, -1.0 / 4.0, 0 },
        { 1.0 / 9.0, -1.0 / 36.0, -1.0 / 18.0, -1.0 / 6.0, 1.0 / 6.0, 0, 0, 1.0 / 4.0, 0 },
        { 1.0 / 9.0, -1.0 / 36.0, -1.0 / 18.0, 0, 0, -1.0 / 6.0, 1.0 / 6.0, -1.0 / 4.0, 0 },
        { 1.0 / 9.0, 1.0 / 18.0, 1.0 / 36.0, 1.0 / 6.0, 1.0 / 12.0, 1.0 / 6.0, 1.0 / 12.0, 0, 1.0 / 4.0 },
        { 1.0 / 9.0, 1.0 / 18.0, 1.0 / 36.0, -1.0 / 6.0, -1.0 / 12.0, 1.0 / 6.0, 1.0 / 12.0, 0, -1.0 / 4.0 },
        { 1.0 / 9.0, 1.0 / 18.0, 1.0 / 36.0, -1.0 / 6.0, -1.0 / 12.0, -1.0 / 6.0, -1.0 / 12.0, 0, 1.0 / 4.0 },
        { 1.0 / 9.0, 1.0 / 18.0, 1.0 / 36.0, 1.0 / 6.0, 1.0 / 12.0, -1.0 / 6.0, -1.0 / 12.0, 0, -1.0 / 4.0 }
    };

    /// <summary>
    /// Backend object exposing this solver through ILbmSolverBackend; the backend class keeps no
    /// fields, so one shared instance serves all callers.
    /// </summary>
    private static readonly ILbmSolverBackend CpuBackend = new CpuLbmSolverBackend();

    /// <summary>
    /// Convenience path: builds a session driven by the given BoundaryMapping and steps it until
    /// the iteration cap or the residual threshold is reached, then returns the exported fields.
    /// </summary>
    public LbmResult Solve(SimulationGrid grid, LbmParameters parameters, BoundaryMapping boundaryMapping, Action<int, int, double>? onIteration = null)
    {
        return CreateSession(grid, parameters, boundaryMapping).RunToCompletion(onIteration);
    }

    /// <summary>
    /// Each overload allocates fresh state and initialises it to the inlet velocity, so sessions
    /// never share arrays.
    /// </summary>
    public LbmSolverSession CreateSession(SimulationGrid grid, LbmParameters parameters, BoundaryMapping boundaryMapping)
    {
        return new LbmSolverSession(grid, parameters, boundaryMapping, boundaryField: null);
    }

    /// <summary>
    /// A session built here uses sampled edge values instead of an inlet and outflow description.
    /// </summary>
    public LbmSolverSession CreateSession(SimulationGrid grid, LbmParameters parameters, RefinementBoundaryField boundaryField)
    {
        return new LbmSolverSession(grid, parameters, boundaryMapping: null, boundaryField: boundaryField);
    }

    /// <summary>
    /// With no boundary source, only streaming touches the edges: populations that would come from
    /// outside the grid are filled with the inlet-velocity equilibrium at density 1.
    /// </summary>
    public LbmSolverSession CreateSession(SimulationGrid grid, LbmParameters parameters)
    {
        return new LbmSolverSession(grid, parameters, boundaryMapping: null, boundaryField: null);
    }

    /// <summary>
    /// Same as Solve, but the edges follow sampled values from the boundary field rather than a
    /// BoundaryMapping.
    /// </summary>
    public LbmResult SolveWithBoundaryField(SimulationGrid grid, LbmParameters parameters, RefinementBoundaryField boundaryField, Action<int, int, double>? progress = null)
    {
        return CreateSession(grid, parameters, boundaryField).RunToCompletion(progress);
    }

    /// <summary>
    /// Shared by the CPU backend; callers pass exactly one of boundaryMapping and boundaryField,
    /// and Step checks the field first if both were set.
    /// </summary>
    private static LbmResult SolveCpu(SimulationGrid grid, LbmParameters parameters, BoundaryMapping? boundaryMapping, RefinementBoundaryField? boundaryField, Action<int, int, double>? progress = null)
    {
        var session = new LbmSolverSession(grid, parameters, boundaryMapping, boundaryField);
        return session.RunToCompletion(progress);
    }

    /// <summary>
    /// A thread count of zero or below means "use every processor"; larger values are capped, so
    /// asking for 32 threads on an 8-processor machine gives 8.
    /// </summary>
    private static ParallelOptions CreateParallelOptions(int threadCount)
    {
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = threadCount <= 0
                ? Environment.ProcessorCount
                : Clamp(threadCount, min: 1, max: Environment.ProcessorCount)
        };
    }

    /// <summary>
    /// Returns min when value &lt; min, max when value &gt; max, otherwise value; it assumes min
    /// &lt;= max.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// Same rule for doubles; a NaN input fails both comparisons and comes back unchanged.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// Flat structure-of-arrays state: cell (i, j) lives at i * Ny + j, and population k of that
    /// cell at k * CellCount + cellIndex. For nx = 4, ny = 3, cell (2, 1) is index 7 and its
    /// population 5 is at 5 * 12 + 7 = 67.
    /// </summary>
    private sealed class LbmSoaState
    {
        public LbmSoaState(int nx, int ny, bool[,] isSolid)
        {
            Nx = nx;
            Ny = ny;
            CellCount = nx * ny;
            IsSolid = isSolid;
            // A flat copy of the solid mask lets the hot loops use the same index as the
            // population arrays; the 2D mask is kept for export and diagnostics.
            IsSolidFlat = new bool[CellCount];

            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    var idx = CellIndex(i, j, ny);
                    IsSolidFlat[idx] = isSolid[i, j];
                }
            }

            // Three population buffers: F holds the current state, collision writes FPost, and
            // streaming plus boundary handling write FNext, after which Step swaps F and FNext.
            F = new double[9 * CellCount];
            FPost = new double[9 * CellCount];
            FNext = new double[9 * CellCount];
            Rho = new double[CellCount];
            Ux = new double[CellCount];
            Uy = new double[CellCount];
            // The previous-step velocity, filled at the start of every Step, so the residual can
            // measure how much the velocity changed.
            PrevUx = new double[CellCount];
            PrevUy = new double[CellCount];
        }

        public int Nx { get; }
        public int Ny { get; }
        public int CellCount { get; }
        public bool[,] IsSolid { get; }
        public bool[] IsSolidFlat { get; }

        /// <summary>
        /// F and FNext have setters only so Step can swap the two arrays instead of copying 9 *
        /// CellCount values each iteration.
        /// </summary>
        public double[] F { get; set; }
        public double[] FPost { get; }
        public double[] FNext { get; set; }
        public double[] Rho { get; }
        public double[] Ux { get; }
        public double[] Uy { get; }
        public double[] PrevUx { get; }
        public double[] PrevUy { get; }
    }

    /// <summary>
    /// Sets every cell to density 1 and the uniform start velocity, with zero velocity in solid
    /// cells, and fills F with the matching equilibrium so the first collision starts from a
    /// consistent state.
    /// </summary>
    private static void InitializeSoa(LbmSoaState state, double u0x, double u0y, bool enableParallel, ParallelOptions parallelOptions)
    {
        if (!enableParallel)
        {
            for (var i = 0; i < state.Nx; i++)
            {
                for (var j = 0; j < state.Ny; j++)
                {
                    var idx = CellIndex(i, j, state.Ny);
                    state.Rho[idx] = 1.0;
                    var isSolid = state.IsSolidFlat[idx];
                    state.Ux[idx] = isSolid ? 0.0 : u0x;
                    state.Uy[idx] = isSolid ? 0.0 : u0y;
                    for (var k = 0; k < 9; k++)
                    {
                        state.F[k * state.CellCount + idx] = Equilibrium(k, state.Rho[idx], state.Ux[idx], state.Uy[idx]);
                    }
                }
            }

            return;
        }

        // The parallel loop splits work by column i; each column covers the indices i * Ny to i *
        // Ny + Ny - 1 only, so no two tasks write the same entry.
        Parallel.For(0, state.Nx, parallelOptions, i =>
        {
            for (var j = 0; j < state.Ny; j++)
            {
                var idx = CellIndex(i, j, state.Ny);
                state.Rho[idx] = 1.0;
                var isSolid = state.IsSolidFlat[idx];
                state.Ux[idx] = isSolid ? 0.0 : u0x;
                state.Uy[idx] = isSolid ? 0.0 : u0y;
                for (var k = 0; k < 9; k++)
                {
                    state.F[k * state.CellCount + idx] = Equilibrium(k, state.Rho[idx], state.Ux[idx], state.Uy[idx]);
                }
            }
        });
    }

    /// <summary>
    /// Copies every cell, solid ones included; the residual skips solid cells later, so their
    /// values here do not matter.
    /// </summary>
    private static void CopyVelocitySoa(double[] ux, double[] uy, double[] prevUx, double[] prevUy)
    {
        Array.Copy(ux, prevUx, ux.Length);
        Array.Copy(uy, prevUy, uy.Length);
    }

    /// <summary>
    /// Computes density and velocity from F for each fluid cell, stores them in Rho/Ux/Uy, and
    /// writes post-collision populations to FPost using MRT, regularized BGK or, for any other
    /// model value, plain BGK.
    /// </summary>
    private static void CollideSoa(LbmSoaState state, double omega, CollisionModel collisionModel, bool enableParallel, ParallelOptions parallelOptions)
    {
        if (!enableParallel)
        {
            for (var i = 0; i < state.Nx; i++)
            {
                for (var j = 0; j < state.Ny; j++)
                {
                    var idx = CellIndex(i, j, state.Ny);
                    // Solid cells are not collided; their populations are carried to FPost
                    // unchanged.
                    if (state.IsSolidFlat[idx])
                    {
                        for (var k = 0; k < 9; k++)
                        {
                            state.FPost[k * state.CellCount + idx] = state.F[k * state.CellCount + idx];
                        }

                        continue;
                    }

                    // Density is the sum of the nine populations and momentum is the sum of
                    // population times direction; dividing by density gives velocity.
                    double rho = 0.0, ux = 0.0, uy = 0.0;
                    for (var k = 0; k < 9; k++)
                    {
                        var fk = state.F[k * state.CellCount + idx];
                        rho += fk;
                        ux += Ex[k] * fk;
                        uy += Ey[k] * fk;
                    }

                    ux /= rho;
                    uy /= rho;
                    state.Rho[idx] = rho;
                    state.Ux[idx] = ux;
                    state.Uy[idx] = uy;

                    if (collisionModel == CollisionModel.Mrt)
                    {
                        CollideMrtSoa(state.F, state.FPost, idx, state.CellCount, rho, ux, uy, omega);
                    }
                    else if (collisionModel == CollisionModel.RegularizedBgk)
                    {
                        CollideRegularizedSoa(state.F, state.FPost, idx, state.CellCount, rho, ux, uy, omega);
                    }
                    else
                    {
                        // Single-relaxation BGK: each population moves a fraction omega toward its
                        // equilibrium, so omega = 1 replaces it with feq and omega near 2
                        // over-relaxes past it.
                        for (var k = 0; k < 9; k++)
                        {
                            var fidx = k * state.CellCount + idx;
                            var feq = Equilibrium(k, rho, ux, uy);
                            state.FPost[fidx] = state.F[fidx] - (omega * (state.F[fidx] - feq));
                        }
                    }
                }
            }

            return;
        }

        // Parallel version of the loop above, split by column in the same way as InitializeSoa;
        // each task reads F and writes FPost and the macroscopic arrays only at its own cells.
        Parallel.For(0, state.Nx, parallelOptions, i =>
        {
            for (var j = 0; j < state.Ny; j++)
            {
                var idx = CellIndex(i, j, state.Ny);
                if (state.IsSolidFlat[idx])
                {
                    for (var k = 0; k < 9; k++)
                    {
                        state.FPost[k * state.CellCount + idx] = state.F[k * state.CellCount + idx];
                    }

                    continue;
                }

                double rho = 0.0, ux = 0.0, uy = 0.0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = state.F[k * state.CellCount + idx];
                    rho += fk;
                    ux += Ex[k] * fk;
                    uy += Ey[k] * fk;
                }

                ux /= rho;
                uy /= rho;
                state.Rho[idx] = rho;
                state.Ux[idx] = ux;
                state.Uy[idx] = uy;

                if (collisionModel == CollisionModel.Mrt)
                {
                    CollideMrtSoa(state.F, state.FPost, idx, state.CellCount, rho, ux, uy, omega);
                    continue;
                }

                if (collisionModel == CollisionModel.RegularizedBgk)
                {
                    CollideRegularizedSoa(state.F, state.FPost, idx, state.CellCount, rho, ux, uy, omega);
                    continue;
                }

                for (var k = 0; k < 9; k++)
                {
                    var fidx = k * state.CellCount + idx;
                    var feq = Equilibrium(k, rho, ux, uy);
                    state.FPost[fidx] = state.F[fidx] - (omega * (state.F[fidx] - feq));
                }
            }
        });
    }

    /// <summary>
    /// MRT collision for one cell in the flat layout. It moves the cell into moment space with M
    /// and relaxes each moment toward its equilibrium value at its own rate. The two stress moments
    /// use an adjusted rate taken from the size of the non-equilibrium second moment. Minv then
    /// converts the moments back into FPost.
    /// </summary>
    private static void CollideMrtSoa(double[] f, double[] fPost, int idx, int cellCount, double rho, double ux, double uy, double omega)
    {
        // Fixed relaxation rates for the non-conserved, non-stress moments; they do not depend on
        // the chosen relaxation time.
        const double s4 = 1.4;
        const double s6 = 1.2;
        const double s7 = 1.2;
        const double s8 = 1.2;

        // A new nine-element array per fluid cell per step; despite its name it holds the full
        // moments, which are relaxed in place below.
        var mNeq = new double[9];
        // qxx, qyy and qxy are the second-order moments of the non-equilibrium part f - feq, which
        // vanish when the cell is already at equilibrium.
        double qxx = 0.0, qyy = 0.0, qxy = 0.0;
        for (var k = 0; k < 9; k++)
        {
            var fki = f[k * cellCount + idx];
            var feq = Equilibrium(k, rho, ux, uy);
            var diff = fki - feq;
            qxx += Ex[k] * Ex[k] * diff;
            qyy += Ey[k] * Ey[k] * diff;
            qxy += Ex[k] * Ey[k] * diff;
        }

        // Magnitude of that tensor, counting the off-diagonal term twice because the tensor is
        // symmetric.
        var q = Math.Sqrt(qxx * qxx + qyy * qyy + 2.0 * qxy * qxy);
        var tau0 = 1.0 / omega;
        // Effective relaxation time grows with q / rho; when q is 0 it reduces to tau0, so s9
        // equals omega. For tau0 = 0.6 and q = 0, s9 = 1/0.6, about 1.667.
        var tauEff = 0.5 * (tau0 + Math.Sqrt((tau0 * tau0) + (0.3528000000000001 * q / rho)));
        var s9 = 1.0 / tauEff;
        var s5 = s9;

        for (var k = 0; k < 9; k++)
        {
            double sum = 0.0;
            for (var j = 0; j < 9; j++)
            {
                sum += M[k, j] * f[j * cellCount + idx];
            }

            mNeq[k] = sum;
        }

        var uSq = ux * ux;
        var vSq = uy * uy;
        var velocitySq = uSq + vSq;

        // Equilibrium values of the nine moments for this density and velocity, in the same row
        // order as M.
        var m0Eq = rho;
        var m1Eq = (-2.0 * rho) + (3.0 * rho * velocitySq);
        var m2Eq = rho - (3.0 * rho * velocitySq);
        var m3Eq = rho * ux;
        var m4Eq = -rho * ux;
        var m5Eq = rho * uy;
        var m6Eq = -rho * uy;
        var m7Eq = rho * (uSq - vSq);
        var m8Eq = rho * ux * uy;

        // Rows 0, 3 and 5 (density and the two momenta) are multiplied by rate 0, so mass and
        // momentum are left exactly as computed.
        mNeq[0] -= 0.0 * (mNeq[0] - m0Eq);
        mNeq[1] -= s4 * (mNeq[1] - m1Eq);
        mNeq[2] -= s6 * (mNeq[2] - m2Eq);
        mNeq[3] -= 0.0 * (mNeq[3] - m3Eq);
        mNeq[4] -= s7 * (mNeq[4] - m4Eq);
        mNeq[5] -= 0.0 * (mNeq[5] - m5Eq);
        mNeq[6] -= s8 * (mNeq[6] - m6Eq);
        // Both stress moments relax with the adjusted rate s9 (s5 is set equal to s9 above).
        mNeq[7] -= s5 * (mNeq[7] - m7Eq);
        mNeq[8] -= s9 * (mNeq[8] - m8Eq);

        // Back to populations: each FPost entry is the Minv row times the relaxed moment vector.
        for (var k = 0; k < 9; k++)
        {
            double sum = 0.0;
            for (var j = 0; j < 9; j++)
            {
                sum += Minv[k, j] * mNeq[j];
            }

            fPost[k * cellCount + idx] = sum;
        }
    }

    // Regularized BGK: the non-equilibrium part is rebuilt from its second moment before relaxing.
    private static void CollideRegularizedSoa(double[] f, double[] fPost, int idx, int cellCount, double rho, double ux, double uy, double omega)
    {
        // Components of the non-equilibrium momentum flux, using the same sums as the MRT stress
        // measure.
        double pxx = 0.0, pyy = 0.0, pxy = 0.0;
        for (var k = 0; k < 9; k++)
        {
            var neq = f[k * cellCount + idx] - Equilibrium(k, rho, ux, uy);
            pxx += Ex[k] * Ex[k] * neq;
            pyy += Ey[k] * Ey[k] * neq;
            pxy += Ex[k] * Ey[k] * neq;
        }

        // Each non-equilibrium population is rebuilt from those three components alone, so only
        // the part carried by the second moment survives collision.
        for (var k = 0; k < 9; k++)
        {
            // Q_k = e_k e_k minus one third of the identity; for the rest direction k = 0 this
            // gives qxx = qyy = -1/3 and qxy = 0.
            var qxx = (Ex[k] * Ex[k]) - (1.0 / 3.0);
            var qyy = (Ey[k] * Ey[k]) - (1.0 / 3.0);
            var qxy = Ex[k] * Ey[k];
            // The factor 4.5 is 1 / (2 cs^4) for cs^2 = 1/3; pxy is doubled because the tensor
            // product counts both off-diagonal entries.
            var neq = 4.5 * W[k] * ((qxx * pxx) + (qyy * pyy) + (2.0 * qxy * pxy));
            // Relaxing the rebuilt part by (1 - omega) means omega = 1 leaves pure equilibrium, as
            // in plain BGK.
            fPost[k * cellCount + idx] = Equilibrium(k, rho, ux, uy) + ((1.0 - omega) * neq);
        }
    }

    /// <summary>
    /// Pull streaming from FPost into FNext. FNext is zeroed first because solid cells are skipped
    /// and would otherwise keep values from two steps earlier, since the buffers are swapped every
    /// step.
    /// </summary>
    private static void StreamSoa(LbmSoaState state, double u0x, double u0y, bool enableParallel, ParallelOptions parallelOptions)
    {
        Array.Clear(state.FNext, 0, state.FNext.Length);

        if (!enableParallel)
        {
            for (var i = 0; i < state.Nx; i++)
            {
                for (var j = 0; j < state.Ny; j++)
                {
                    StreamCellSoa(state, i, j, u0x, u0y);
                }
            }

            return;
        }

        // Each task writes FNext only at cells in its own column and only reads FPost, so columns
        // can stream concurrently.
        Parallel.For(0, state.Nx, parallelOptions, i =>
        {
            for (var j = 0; j < state.Ny; j++)
            {
                StreamCellSoa(state, i, j, u0x, u0y);
            }
        });
    }

    /// <summary>
    /// Fills the nine incoming populations of one fluid cell. Direction k arrives from the
    /// neighbour at (i - Ex[k], j - Ey[k]). For example, k = 1 at (3, 2) comes from (2, 2).
    /// </summary>
    private static void StreamCellSoa(LbmSoaState state, int i, int j, double u0x, double u0y)
    {
        var cell = CellIndex(i, j, state.Ny);
        if (state.IsSolidFlat[cell])
        {
            // Solid cells keep the zeros from the clear, so after the swap their F is all zero;
            // UpdateMacroSoa reports fixed values for them instead.
            return;
        }

        for (var k = 0; k < 9; k++)
        {
            var si = i - Ex[k];
            var sj = j - Ey[k];
            // Nothing exists outside the grid, so any population that would enter from there
            // becomes the equilibrium for density 1 and the inlet velocity. Edge conditions
            // applied afterwards may overwrite it.
            if (si < 0 || si >= state.Nx || sj < 0 || sj >= state.Ny)
            {
                state.FNext[k * state.CellCount + cell] = Equilibrium(k, 1.0, u0x, u0y);
                continue;
            }

            var src = CellIndex(si, sj, state.Ny);
            var dst = k * state.CellCount + cell;
            // Bounce-back: when the source is solid, the population this cell sent toward it in
            // the opposite direction returns reversed. In the example above, if (2, 2) is solid, k
            // = 1 at (3, 2) takes FPost direction 3 of (3, 2) itself.
            if (state.IsSolidFlat[src])
            {
                state.FNext[dst] = state.FPost[Opposite[k] * state.CellCount + cell];
                continue;
            }

            state.FNext[dst] = state.FPost[k * state.CellCount + src];
        }
    }

    /// <summary>
    /// Rebuilds Rho/Ux/Uy from the new F after the swap; these are the values the residual,
    /// diagnostics, snapshots and sampling see.
    /// </summary>
    private static void UpdateMacroSoa(LbmSoaState state, bool enableParallel, ParallelOptions parallelOptions)
    {
        if (!enableParallel)
        {
            for (var i = 0; i < state.Nx; i++)
            {
                for (var j = 0; j < state.Ny; j++)
                {
                    var idx = CellIndex(i, j, state.Ny);
                    // Solid cells always report density 1 and zero velocity, whatever their
                    // populations hold.
                    if (state.IsSolidFlat[idx])
                    {
                        state.Rho[idx] = 1.0;
                        state.Ux[idx] = 0.0;
                        state.Uy[idx] = 0.0;
                        continue;
                    }

                    double rho = 0.0, ux = 0.0, uy = 0.0;
                    for (var k = 0; k < 9; k++)
                    {
                        var fk = state.F[k * state.CellCount + idx];
                        rho += fk;
                        ux += Ex[k] * fk;
                        uy += Ey[k] * fk;
                    }

                    state.Rho[idx] = rho;
                    state.Ux[idx] = ux / rho;
                    state.Uy[idx] = uy / rho;
                }
            }

            return;
        }

        // Column-parallel version; each task writes only the macroscopic entries of its own
        // column.
        Parallel.For(0, state.Nx, parallelOptions, i =>
        {
            for (var j = 0; j < state.Ny; j++)
            {
                var idx = CellIndex(i, j, state.Ny);
                if (state.IsSolidFlat[idx])
                {
                    state.Rho[idx] = 1.0;
                    state.Ux[idx] = 0.0;
                    state.Uy[idx] = 0.0;
                    continue;
                }

                double rho = 0.0, ux = 0.0, uy = 0.0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = state.F[k * state.CellCount + idx];
                    rho += fk;
                    ux += Ex[k] * fk;
                    uy += Ey[k] * fk;
                }

                state.Rho[idx] = rho;
                state.Ux[idx] = ux / rho;
                state.Uy[idx] = uy / rho;
            }
        });
    }

    /// <summary>
    /// Fills speed with velocity magnitudes (0 for solid cells) and returns the range over fluid
    /// cells only; with no fluid cells both limits fall back to 0 instead of staying infinite.
    /// </summary>
    private static void ComputeSpeedSoa(int nx, int ny, bool[,] isSolid, double[] ux, double[] uy, double[] speed, out double minSpeed, out double maxSpeed)
    {
        minSpeed = double.PositiveInfinity;
        maxSpeed = double.NegativeInfinity;

        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                var idx = CellIndex(i, j, ny);
                if (isSolid[i, j])
                {
                    speed[idx] = 0.0;
                    continue;
                }

                var value = Math.Sqrt(ux[idx] * ux[idx] + uy[idx] * uy[idx]);
                speed[idx] = value;
                if (value < minSpeed)
                {
                    minSpeed = value;
                }

                if (value > maxSpeed)
                {
                    maxSpeed = value;
                }
            }
        }

        if (double.IsPositiveInfinity(minSpeed) || double.IsNegativeInfinity(maxSpeed))
        {
            minSpeed = 0.0;
            maxSpeed = 0.0;
        }
    }

    /// <summary>
    /// Reports density range, peak speed and mean speed over fluid cells to the callback; it does
    /// no work when no callback is set.
    /// </summary>
    private static void EmitDiagnosticsSoa(int iteration, double[] rho, double[] ux, double[] uy, bool[,] isSolid, Action<LbmDiagnostics>? diagnosticsCallback)
    {
        if (diagnosticsCallback is null)
        {
            return;
        }

        var nx = isSolid.GetLength(0);
        var ny = isSolid.GetLength(1);
        var minRho = double.PositiveInfinity;
        var maxRho = double.NegativeInfinity;
        double maxSpeed = 0.0;
        double speedSum = 0.0;
        var count = 0;

        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                var idx = CellIndex(i, j, ny);
                var r = rho[idx];
                if (r < minRho)
                {
                    minRho = r;
                }

                if (r > maxRho)
                {
                    maxRho = r;
                }

                var speed = Math.Sqrt(ux[idx] * ux[idx] + uy[idx] * uy[idx]);
                if (speed > maxSpeed)
                {
                    maxSpeed = speed;
                }

                speedSum += speed;
                count++;
            }
        }

        // With no fluid cells, the infinite starting values and the zero count are replaced by
        // zeros so the callback never sees infinities or a division by zero.
        diagnosticsCallback(new LbmDiagnostics
        {
            Iteration = iteration,
            MinRho = double.IsPositiveInfinity(minRho) ? 0.0 : minRho,
            MaxRho = double.IsNegativeInfinity(maxRho) ? 0.0 : maxRho,
            MaxSpeed = maxSpeed,
            AvgSpeed = count == 0 ? 0.0 : speedSum / count
        });
    }

    /// <summary>
    /// RMS change in velocity between two steps over fluid cells. For example, with two fluid cells
    /// where one changed by (0.003, 0.004) and the other not at all, the result is sqrt(2.5e-5 /
    /// 2), about 0.00354.
    /// </summary>
    private static double ComputeVelocityResidualSoa(double[] prevUx, double[] prevUy, double[] ux, double[] uy, bool[] isSolid)
    {
        double sumSq = 0.0;
        var count = 0;
        for (var i = 0; i < ux.Length; i++)
        {
            if (isSolid[i])
            {
                continue;
            }

            var du = ux[i] - prevUx[i];
            var dv = uy[i] - prevUy[i];
            sumSq += (du * du) + (dv * dv);
            count++;
        }

        // With no fluid cells the residual is 0, which counts as converged for any non-negative
        // threshold.
        return count > 0 ? Math.Sqrt(sumSq / count) : 0.0;
    }

    /// <summary>
    /// Column-major flat index: all ny cells of column i are contiguous, which is why loops
    /// parallelise over i.
    /// </summary>
    private static int CellIndex(int i, int j, int ny)
    {
        return (i * ny) + j;
    }

    /// <summary>
    /// Returns a new nx-by-ny array, so callers of ExportResult get copies that later steps do not
    /// change.
    /// </summary>
    private static double[,] To2D(double[] values, int nx, int ny)
    {
        var result = new double[nx, ny];
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                result[i, j] = values[CellIndex(i, j, ny)];
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the mapping's edge rules to the freshly streamed buffer in a fixed order: inlet,
    /// outflow, then the two side walls. Where two sides share a corner cell, the later rule
    /// overwrites the earlier one.
    /// </summary>
    private static void ApplyOuterBoundariesSoa(int nx, int ny, bool[] isSolid, double[] f, BoundaryMapping boundary, LbmParameters parameters, int cellCount)
    {
        ApplyInletSoa(boundary.Inflow, nx, ny, isSolid, f, parameters, cellCount);
        ApplyOutflowSoa(boundary.Outflow, nx, ny, isSolid, f, parameters.OutflowBoundary, parameters.InletVelocityX, parameters.InletVelocityY, parameters.OutflowDensity, cellCount);
        ApplySideBoundarySoa(boundary.WallA, boundary.WallABehavior, nx, ny, isSolid, f, parameters, cellCount);
        ApplySideBoundarySoa(boundary.WallB, boundary.WallBBehavior, nx, ny, isSolid, f, parameters, cellCount);
    }

    /// <summary>
    /// Open sides use the configured outflow model, FreeSlip sides reflect specularly, and every
    /// other behaviour falls through to no-slip bounce-back.
    /// </summary>
    private static void ApplySideBoundarySoa(DomainSide side, BoundarySideBehavior behavior, int nx, int ny, bool[] isSolid, double[] f, LbmParameters parameters, int cellCount)
    {
        if (behavior == BoundarySideBehavior.Open)
        {
            ApplyOutflowSoa(side, nx, ny, isSolid, f, parameters.OutflowBoundary, parameters.InletVelocityX, parameters.InletVelocityY, parameters.OutflowDensity, cellCount);
            return;
        }

        if (behavior == BoundarySideBehavior.FreeSlip)
        {
            ApplyFreeSlipSoa(side, nx, ny, isSolid, f, cellCount);
            return;
        }

        ApplyWallSoa(side, nx, ny, isSolid, f, cellCount);
    }

    /// <summary>
    /// Specular reflection: each unknown population takes the value of the one mirrored across the
    /// wall, which reverses the normal component and keeps the tangential one. On the Left side, f5
    /// (1, 1) takes f6 (-1, 1).
    /// </summary>
    private static void ApplyFreeSlipSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, int cellCount)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            // Only the populations pointing into the domain are unknown after streaming, so each
            // side overwrites exactly those three.
            switch (side)
            {
                case DomainSide.Left:
                    f[1 * cellCount + idx] = f[3 * cellCount + idx];
                    f[5 * cellCount + idx] = f[6 * cellCount + idx];
                    f[8 * cellCount + idx] = f[7 * cellCount + idx];
                    break;
                case DomainSide.Right:
                    f[3 * cellCount + idx] = f[1 * cellCount + idx];
                    f[7 * cellCount + idx] = f[8 * cellCount + idx];
                    f[6 * cellCount + idx] = f[5 * cellCount + idx];
                    break;
                case DomainSide.Bottom:
                    f[2 * cellCount + idx] = f[4 * cellCount + idx];
                    f[5 * cellCount + idx] = f[8 * cellCount + idx];
                    f[6 * cellCount + idx] = f[7 * cellCount + idx];
                    break;
                case DomainSide.Top:
                    f[4 * cellCount + idx] = f[2 * cellCount + idx];
                    f[7 * cellCount + idx] = f[6 * cellCount + idx];
                    f[8 * cellCount + idx] = f[5 * cellCount + idx];
                    break;
            }
        }
    }

    /// <summary>
    /// Sets the inlet edge for each fluid cell: the whole population set becomes the equilibrium at
    /// density 1 in Equilibrium mode, and otherwise only the unknown populations are rebuilt to
    /// match the target velocity.
    /// </summary>
    private static void ApplyInletSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, LbmParameters parameters, int cellCount)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            // A configured profile can vary the velocity along the edge; without one every cell
            // gets the uniform inlet velocity.
            var (ux, uy) = GetInletVelocity(parameters, side, i, j);

            if (parameters.InletBoundary == InletBoundaryModel.Equilibrium)
            {
                for (var k = 0; k < 9; k++)
                {
                    f[k * cellCount + idx] = Equilibrium(k, 1.0, ux, uy);
                }

                continue;
            }

            ApplyZouHeVelocitySoa(side, idx, f, ux, uy, cellCount);
        }
    }

    /// <summary>
    /// Dispatches on the outflow model; any value other than the three named ones uses the
    /// convective rule with the inlet speed.
    /// </summary>
    private static void ApplyOutflowSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, OutflowBoundaryModel outflowBoundary, double inletUx, double inletUy, double outflowRho, int cellCount)
    {
        if (outflowBoundary == OutflowBoundaryModel.ZeroGradient)
        {
            foreach (var (i, j) in SideCells(side, nx, ny))
            {
                var idx = CellIndex(i, j, ny);
                if (isSolid[idx])
                {
                    continue;
                }

                // The neighbour one cell inward from the side; clamping keeps it in the grid, so
                // on a one-cell-wide grid the cell copies itself.
                var (ii, jj) = side switch
                {
                    DomainSide.Left => (i + 1, j),
                    DomainSide.Right => (i - 1, j),
                    DomainSide.Bottom => (i, j + 1),
                    DomainSide.Top => (i, j - 1),
                    _ => (i, j)
                };

                ii = Clamp(ii, 0, nx - 1);
                jj = Clamp(jj, 0, ny - 1);
                var neighborIdx = CellIndex(ii, jj, ny);
                // Zero-gradient: the boundary cell takes all nine populations of its inward
                // neighbour, solid or not.
                for (var k = 0; k < 9; k++)
                {
                    f[k * cellCount + idx] = f[k * cellCount + neighborIdx];
                }
            }

            return;
        }

        if (outflowBoundary == OutflowBoundaryModel.NonEquilibriumExtrapolation)
        {
            ApplyNonEquilibriumExtrapolationOutflowSoa(side, nx, ny, isSolid, f, outflowRho, cellCount);
            return;
        }

        if (outflowBoundary == OutflowBoundaryModel.FixedDensity)
        {
            ApplyFixedDensityOutflowSoa(side, nx, ny, isSolid, f, outflowRho, cellCount);
            return;
        }

        ApplyConvectiveOutflowSoa(side, nx, ny, isSolid, f, inletUx, inletUy, cellCount);
    }

    /// <summary>
    /// No-slip bounce-back at an edge: each unknown population takes the value of its exact
    /// opposite, for example on the Left f5 (1, 1) takes f7 (-1, -1), which reverses both velocity
    /// components.
    /// </summary>
    private static void ApplyWallSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, int cellCount)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            switch (side)
            {
                case DomainSide.Left:
                    f[1 * cellCount + idx] = f[3 * cellCount + idx];
                    f[5 * cellCount + idx] = f[7 * cellCount + idx];
                    f[8 * cellCount + idx] = f[6 * cellCount + idx];
                    break;
                case DomainSide.Right:
                    f[3 * cellCount + idx] = f[1 * cellCount + idx];
                    f[7 * cellCount + idx] = f[5 * cellCount + idx];
                    f[6 * cellCount + idx] = f[8 * cellCount + idx];
                    break;
                case DomainSide.Bottom:
                    f[2 * cellCount + idx] = f[4 * cellCount + idx];
                    f[5 * cellCount + idx] = f[7 * cellCount + idx];
                    f[6 * cellCount + idx] = f[8 * cellCount + idx];
                    break;
                case DomainSide.Top:
                    f[4 * cellCount + idx] = f[2 * cellCount + idx];
                    f[7 * cellCount + idx] = f[5 * cellCount + idx];
                    f[8 * cellCount + idx] = f[6 * cellCount + idx];
                    break;
            }
        }
    }

    /// <summary>
    /// Blends each boundary population toward its inward neighbour by the inlet speed, clamped to
    /// [0, 1]. For example, with speed 0.1, a current value of 0.2 and a neighbour value of 0.1
    /// give 0.19. Speed 1 copies the neighbour, and speed 0 leaves the cell unchanged.
    /// </summary>
    private static void ApplyConvectiveOutflowSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, double inletUx, double inletUy, int cellCount)
    {
        var convectionSpeed = Clamp(Math.Sqrt(inletUx * inletUx + inletUy * inletUy), 0.0, 1.0);
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);
            var prevIdx = CellIndex(prevI, prevJ, ny);

            for (var k = 0; k < 9; k++)
            {
                var currentIdx = k * cellCount + idx;
                var current = f[currentIdx];
                var previous = f[k * cellCount + prevIdx];
                f[currentIdx] = current - (convectionSpeed * (current - previous));
            }
        }
    }

    /// <summary>
    /// Density is taken from the target and velocity and non-equilibrium part from the inward
    /// neighbour. The boundary gets feq(rhoOut, u_nb) + (f_nb - feq(rho_nb, u_nb)), so a neighbour
    /// already at equilibrium hands over pure equilibrium at rhoOut with its own velocity.
    /// </summary>
    private static void ApplyNonEquilibriumExtrapolationOutflowSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, double rhoOut, int cellCount)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);
            var prevIdx = CellIndex(prevI, prevJ, ny);

            // The neighbour's moments come from f as it stands, which may include values set
            // earlier this step by the inlet or another edge rule.
            double localRho = 0;
            double localUx = 0;
            double localUy = 0;
            for (var k = 0; k < 9; k++)
            {
                var fk = f[k * cellCount + prevIdx];
                localRho += fk;
                localUx += Ex[k] * fk;
                localUy += Ey[k] * fk;
            }

            localUx /= localRho;
            localUy /= localRho;

            for (var k = 0; k < 9; k++)
            {
                var targetEq = Equilibrium(k, rhoOut, localUx, localUy);
                var localEq = Equilibrium(k, localRho, localUx, localUy);
                f[k * cellCount + idx] = targetEq + (f[k * cellCount + prevIdx] - localEq);
            }
        }
    }

    /// <summary>
    /// Like non-equilibrium extrapolation but without the neighbour's non-equilibrium part: the
    /// boundary cell is set to pure equilibrium at rhoOut and the neighbour's velocity.
    /// </summary>
    private static void ApplyFixedDensityOutflowSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, double rhoOut, int cellCount)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);
            var prevIdx = CellIndex(prevI, prevJ, ny);

            double localRho = 0;
            double localUx = 0;
            double localUy = 0;
            for (var k = 0; k < 9; k++)
            {
                var fk = f[k * cellCount + prevIdx];
                localRho += fk;
                localUx += Ex[k] * fk;
                localUy += Ey[k] * fk;
            }

            localUx /= localRho;
            localUy /= localRho;

            for (var k = 0; k < 9; k++)
            {
                f[k * cellCount + idx] = Equilibrium(k, rhoOut, localUx, localUy);
            }
        }
    }

    /// <summary>
    /// Zou/He velocity inlet on the flat layout. All nine populations are read into locals first,
    /// so the three updated ones never feed into each other's formulas.
    /// </summary>
    private static void ApplyZouHeVelocitySoa(DomainSide side, int idx, double[] f, double ux, double uy, int cellCount)
    {
        var f0 = f[idx];
        var f1 = f[1 * cellCount + idx];
        var f2 = f[2 * cellCount + idx];
        var f3 = f[3 * cellCount + idx];
        var f4 = f[4 * cellCount + idx];
        var f5 = f[5 * cellCount + idx];
        var f6 = f[6 * cellCount + idx];
        var f7 = f[7 * cellCount + idx];
        var f8 = f[8 * cellCount + idx];

        switch (side)
        {
            case DomainSide.Left:
            {
                // Unknown density from the known populations. For a resting equilibrium cell, 4/9
                // + 1/9 + 1/9 + 2 * (1/9 + 1/36 + 1/36) = 1, so rho = 1. The denominator requires
                // ux != 1 on the Left and Right sides and uy != 1 on Bottom and Top.
                var rho = (f0 + f2 + f4 + (2.0 * (f3 + f6 + f7))) / (1.0 - ux);
                // The normal unknown takes its opposite plus 2/3 rho u, and the two diagonal
                // unknowns share the tangential correction equally with opposite signs.
                f[1 * cellCount + idx] = f3 + (2.0 / 3.0 * rho * ux);
                f[5 * cellCount + idx] = f7 + (0.5 * (f4 - f2)) + (1.0 / 6.0 * rho * ux) + (0.5 * rho * uy);
                f[8 * cellCount + idx] = f6 + (0.5 * (f2 - f4)) + (1.0 / 6.0 * rho * ux) - (0.5 * rho * uy);
                break;
            }
            case DomainSide.Right:
            {
                var rho = (f0 + f2 + f4 + (2.0 * (f1 + f5 + f8))) / (1.0 + ux);
                f[3 * cellCount + idx] = f1 - (2.0 / 3.0 * rho * ux);
                f[7 * cellCount + idx] = f5 + (0.5 * (f2 - f4)) - (1.0 / 6.0 * rho * ux) - (0.5 * rho * uy);
                f[6 * cellCount + idx] = f8 + (0.5 * (f4 - f2)) - (1.0 / 6.0 * rho * ux) + (0.5 * rho * uy);
                break;
            }
            case DomainSide.Bottom:
            {
                var rho = (f0 + f1 + f3 + (2.0 * (f4 + f7 + f8))) / (1.0 - uy);
                f[2 * cellCount + idx] = f4 + (2.0 / 3.0 * rho * uy);
                f[5 * cellCount + idx] = f7 + (0.5 * (f3 - f1)) + (0.5 * rho * ux) + (1.0 / 6.0 * rho * uy);
                f[6 * cellCount + idx] = f8 + (0.5 * (f1 - f3)) - (0.5 * rho * ux) + (1.0 / 6.0 * rho * uy);
                break;
            }
            case DomainSide.Top:
            {
                var rho = (f0 + f1 + f3 + (2.0 * (f2 + f5 + f6))) / (1.0 + uy);
                f[4 * cellCount + idx] = f2 - (2.0 / 3.0 * rho * uy);
                f[7 * cellCount + idx] = f5 + (0.5 * (f1 - f3)) - (0.5 * rho * ux) - (1.0 / 6.0 * rho * uy);
                f[8 * cellCount + idx] = f6 + (0.5 * (f3 - f1)) + (0.5 * rho * ux) - (1.0 / 6.0 * rho * uy);
                break;
            }
        }
    }

    /// <summary>
    /// One running simulation. It owns its flat state and counts iterations. Callers may advance it
    /// one Step at a time and swap the boundary source between steps. They may also read or
    /// overwrite single cells for coupling with another grid.
    /// </summary>
    public sealed class LbmSolverSession : ILbmSolverSession
    {
        private readonly SimulationGrid grid;
        private readonly LbmParameters parameters;
        private readonly LbmSoaState state;
        private readonly bool enableParallel;
        private readonly ParallelOptions parallelOptions;
        private readonly double omega;
        /// <summary>
        /// These two are not readonly so the setters can switch the boundary source; each setter
        /// clears the other, so at most one is active after a set.
        /// </summary>
        private BoundaryMapping? boundaryMapping;
        private RefinementBoundaryField? boundaryField;

        internal LbmSolverSession(SimulationGrid grid, LbmParameters parameters, BoundaryMapping? boundaryMapping, RefinementBoundaryField? boundaryField)
        {
            this.grid = grid;
            this.parameters = parameters;
            this.boundaryMapping = boundaryMapping;
            this.boundaryField = boundaryField;
            state = new LbmSoaState(grid.Nx, grid.Ny, grid.IsSolid);
            enableParallel = parameters.EnableParallel;
            // When parallelism is off, parallelOptions is never read, because every helper checks
            // enableParallel first.
            parallelOptions = enableParallel ? CreateParallelOptions(parameters.ParallelThreadCount) : null!;
            // BGK relaxation frequency; a relaxation time of 0.6 gives omega about 1.667.
            omega = 1.0 / parameters.RelaxationTime;

            InitializeSoa(state, parameters.InletVelocityX, parameters.InletVelocityY, enableParallel, parallelOptions);
            // Starting at the largest double makes HasConverged false before the first step for
            // any practical threshold.
            Residual = double.MaxValue;
        }

        public SimulationGrid Grid => grid;

        public LbmParameters Parameters => parameters;

        public int IterationCount { get; private set; }

        public double Residual { get; private set; }

        public bool HasConverged => Residual <= parameters.ResidualThreshold;

        /// <summary>
        /// Advances one iteration and returns whether the residual now meets the threshold. Once
        /// MaxIterations is reached, it does no work and only re-reports convergence.
        /// </summary>
        public bool Step(Action<int, int, double>? progress = null)
        {
            if (IterationCount >= parameters.MaxIterations)
            {
                return HasConverged;
            }

            // Saved before anything changes, so the residual below compares this step's velocity
            // with the previous step's.
            CopyVelocitySoa(state.Ux, state.Uy, state.PrevUx, state.PrevUy);
            CollideSoa(state, omega, parameters.CollisionModel, enableParallel, parallelOptions);
            StreamSoa(state, parameters.InletVelocityX, parameters.InletVelocityY, enableParallel, parallelOptions);

            // A boundary field takes priority over a mapping; the sponge layer is applied only
            // together with a mapping.
            if (boundaryField is not null)
            {
                ApplySampledOuterBoundariesSoa(grid.Nx, grid.Ny, state.IsSolidFlat, state.FNext, boundaryField, state.CellCount);
            }
            else if (boundaryMapping is not null)
            {
                ApplyOuterBoundariesSoa(grid.Nx, grid.Ny, state.IsSolidFlat, state.FNext, boundaryMapping.Value, parameters, state.CellCount);
                // The sponge is applied after the edge rules and only along the outflow side,
                // damping non-equilibrium content there.
                if (parameters.EnableSpongeLayer)
                {
                    ApplySpongeLayerSoa(boundaryMapping.Value.Outflow, grid.Nx, grid.Ny, state.IsSolidFlat, state.FNext, parameters, state.CellCount);
                }
            }

            (state.F, state.FNext) = (state.FNext, state.F);
            // Must run after the swap so it reads the freshly streamed and bounded populations;
            // the residual and every callback below depend on it.
            UpdateMacroSoa(state, enableParallel, parallelOptions);
            Residual = ComputeVelocityResidualSoa(state.PrevUx, state.PrevUy, state.Ux, state.Uy, state.IsSolidFlat);
            IterationCount++;

            // Emits on iterations 1, 1 + stride, 1 + 2 * stride and so on; with stride 10 that is
            // 1, 11, 21. A stride of zero or less is treated as 1.
            if (parameters.EnableDiagnostics && (IterationCount - 1) % Math.Max(1, parameters.DiagnosticsStride) == 0)
            {
                EmitDiagnosticsSoa(IterationCount, state.Rho, state.Ux, state.Uy, state.IsSolid, parameters.DiagnosticsCallback);
            }

            // Snapshots fall on exact multiples of the stride, for example 100, 200 and 300 for
            // stride 100; a stride of zero or less disables them.
            if (parameters.SnapshotStride > 0 && IterationCount > 0 && IterationCount % parameters.SnapshotStride == 0)
            {
                parameters.SnapshotCallback?.Invoke(ExportResult(), IterationCount);
            }

            // Cancellation is checked only after the step has finished, so the exception leaves a
            // fully advanced, consistent state with IterationCount already raised.
            if (parameters.ShouldCancel?.Invoke() ?? false)
            {
                throw new OperationCanceledException("LBM solve was canceled.");
            }

            if (progress is not null)
            {
                progress(IterationCount, parameters.MaxIterations, Residual);
            }

            return HasConverged;
        }

        /// <summary>
        /// Stops at whichever comes first, the iteration cap or convergence, and then returns a
        /// fresh export; a session that has already converged returns at once.
        /// </summary>
        public LbmResult RunToCompletion(Action<int, int, double>? progress = null)
        {
            while (IterationCount < parameters.MaxIterations && !HasConverged)
            {
                Step(progress);
            }

            return ExportResult();
        }

        public void SetBoundaryMapping(BoundaryMapping boundaryMapping)
        {
            this.boundaryMapping = boundaryMapping;
            this.boundaryField = null;
        }

        public void SetBoundaryField(RefinementBoundaryField boundaryField)
        {
            this.boundaryField = boundaryField;
            boundaryMapping = null;
        }

        /// <summary>
        /// Out-of-range coordinates are clamped to the nearest edge cell. The values are those from
        /// the last macroscopic update, or the initial state before any step.
        /// </summary>
        public RefinementBoundarySample SampleMacroscopicState(int i, int j)
        {
            var safeI = Clamp(i, 0, grid.Nx - 1);
            var safeJ = Clamp(j, 0, grid.Ny - 1);
            var idx = CellIndex(safeI, safeJ, grid.Ny);
            return new RefinementBoundarySample(state.Ux[idx], state.Uy[idx], state.Rho[idx]);
        }

        /// <summary>
        /// Forces one fluid cell to equilibrium at the given state in all three population buffers,
        /// so the value survives whichever buffer the next step reads. Solid cells are left alone,
        /// and density 0 or below is replaced by 1.
        /// </summary>
        public void ApplyMacroscopicState(int i, int j, double rho, double ux, double uy)
        {
            var safeI = Clamp(i, 0, grid.Nx - 1);
            var safeJ = Clamp(j, 0, grid.Ny - 1);
            var idx = CellIndex(safeI, safeJ, grid.Ny);
            if (state.IsSolidFlat[idx])
            {
                return;
            }

            var effectiveRho = rho > 0.0 ? rho : 1.0;
            state.Rho[idx] = effectiveRho;
            state.Ux[idx] = ux;
            state.Uy[idx] = uy;
            state.PrevUx[idx] = ux;
            state.PrevUy[idx] = uy;

            for (var k = 0; k < 9; k++)
            {
                var feq = Equilibrium(k, effectiveRho, ux, uy);
                var fidx = k * state.CellCount + idx;
                state.F[fidx] = feq;
                state.FPost[fidx] = feq;
                state.FNext[fidx] = feq;
            }
        }

        /// <summary>
        /// Builds a result from the current macroscopic fields; velocity and speed arrays are new
        /// copies, while IsSolid is the grid's own mask array.
        /// </summary>
        public LbmResult ExportResult()
        {
            var speed = new double[state.CellCount];
            ComputeSpeedSoa(grid.Nx, grid.Ny, state.IsSolid, state.Ux, state.Uy, speed, out var minSpeed, out var maxSpeed);
            return new LbmResult
            {
                Ux = To2D(state.Ux, grid.Nx, grid.Ny),
                Uy = To2D(state.Uy, grid.Nx, grid.Ny),
                Speed = To2D(speed, grid.Nx, grid.Ny),
                IsSolid = grid.IsSolid,
                Iterations = IterationCount,
                Residual = Residual,
                MinSpeed = minSpeed,
                MaxSpeed = maxSpeed
            };
        }

        /// <summary>
        /// The session holds only managed arrays, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Exposes the CPU solver through the backend interface; it reports itself supported for any
    /// parameters.
    /// </summary>
    private sealed class CpuLbmSolverBackend : ILbmSolverBackend
    {
        public string Name => "CPU";

        public bool IsSupported(LbmParameters parameters, out string? reason)
        {
            reason = null;
            return true;
        }

        public LbmResult Solve(SimulationGrid grid, LbmParameters parameters, ILbmBoundarySource boundarySource, Action<int, int, double>? progress = null)
        {
            // Picks the boundary mode by the concrete source type and rejects any other source
            // type with NotSupportedException.
            return boundarySource switch
            {
                BoundaryMappingSource mappingSource => SolveCpu(grid, parameters, mappingSource.Mapping, null, progress),
                SampledBoundaryFieldSource fieldSource => SolveCpu(grid, parameters, null, fieldSource.Field, progress),
                _ => throw new NotSupportedException("Unsupported CPU boundary source: " + boundarySource.GetType().Name + ".")
            };
        }

        public ILbmSolverSession CreateSession(SimulationGrid grid, LbmParameters parameters, ILbmBoundarySource boundarySource)
        {
            return boundarySource switch
            {
                BoundaryMappingSource mappingSource => new LbmSolverSession(grid, parameters, mappingSource.Mapping, null),
                SampledBoundaryFieldSource fieldSource => new LbmSolverSession(grid, parameters, null, fieldSource.Field),
                _ => throw new NotSupportedException("Unsupported CPU boundary source: " + boundarySource.GetType().Name + ".")
            };
        }
    }

    /// <summary>
    /// Array-layout counterpart of InitializeSoa: density 1, the start velocity in fluid cells,
    /// zero velocity in solid ones, and equilibrium populations in f[k, i, j].
    /// </summary>
    private static void Initialize(
        bool[,] isSolid,
        double u0x,
        double u0y,
        double[,,] f,
        double[,] rho,
        double[,] ux,
        double[,] uy,
        bool enableParallel,
        ParallelOptions parallelOptions)
    {
        var nx = isSolid.GetLength(0);
        var ny = isSolid.GetLength(1);

        if (!enableParallel)
        {
            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    rho[i, j] = 1.0;
                    ux[i, j] = isSolid[i, j] ? 0.0 : u0x;
                    uy[i, j] = isSolid[i, j] ? 0.0 : u0y;
                    for (var k = 0; k < 9; k++)
                    {
                        f[k, i, j] = Equilibrium(k, rho[i, j], ux[i, j], uy[i, j]);
                    }
                }
            }

            return;
        }

        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                rho[i, j] = 1.0;
                ux[i, j] = isSolid[i, j] ? 0.0 : u0x;
                uy[i, j] = isSolid[i, j] ? 0.0 : u0y;
                for (var k = 0; k < 9; k++)
                {
                    f[k, i, j] = Equilibrium(k, rho[i, j], ux[i, j], uy[i, j]);
                }
            }
        });
    }

    /// <summary>
    /// Array-layout collision. Only Mrt gets its own path; every other model value, regularized BGK
    /// included, takes the plain BGK update here.
    /// </summary>
    private static void Collide(
        int nx,
        int ny,
        bool[,] isSolid,
        double[,,] f,
        double[,,] fPost,
        double[,] rho,
        double[,] ux,
        double[,] uy,
        double omega,
        CollisionModel collisionModel,
        bool enableParallel,
        ParallelOptions parallelOptions)
    {
        if (!enableParallel)
        {
            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    if (isSolid[i, j])
                    {
                        for (var k = 0; k < 9; k++)
                        {
                            fPost[k, i, j] = f[k, i, j];
                        }

                        continue;
                    }

                    double rho0 = 0;
                    double ux0 = 0;
                    double uy0 = 0;
                    for (var k = 0; k < 9; k++)
                    {
                        var fk = f[k, i, j];
                        rho0 += fk;
                        ux0 += Ex[k] * fk;
                        uy0 += Ey[k] * fk;
                    }

                    ux0 /= rho0;
                    uy0 /= rho0;
                    rho[i, j] = rho0;
                    ux[i, j] = ux0;
                    uy[i, j] = uy0;

                    if (collisionModel == CollisionModel.Mrt)
                    {
                        CollideMrt(f, fPost, i, j, rho0, ux0, uy0, omega);
                        continue;
                    }

                    for (var k = 0; k < 9; k++)
                    {
                        var feq = Equilibrium(k, rho0, ux0, uy0);
                        fPost[k, i, j] = f[k, i, j] - (omega * (f[k, i, j] - feq));
                    }
                }
            }

            return;
        }

        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    for (var k = 0; k < 9; k++)
                    {
                        fPost[k, i, j] = f[k, i, j];
                    }

                    continue;
                }

                double rho0 = 0;
                double ux0 = 0;
                double uy0 = 0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = f[k, i, j];
                    rho0 += fk;
                    ux0 += Ex[k] * fk;
                    uy0 += Ey[k] * fk;
                }

                ux0 /= rho0;
                uy0 /= rho0;
                rho[i, j] = rho0;
                ux[i, j] = ux0;
                uy[i, j] = uy0;

                if (collisionModel == CollisionModel.Mrt)
                {
                    CollideMrt(f, fPost, i, j, rho0, ux0, uy0, omega);
                    continue;
                }

                for (var k = 0; k < 9; k++)
                {
                    var feq = Equilibrium(k, rho0, ux0, uy0);
                    fPost[k, i, j] = f[k, i, j] - (omega * (f[k, i, j] - feq));
                }
            }
        });
    }

    /// <summary>
    /// Array-layout MRT with fixed rates. Both stress moments relax with omega directly, with no
    /// adjustment from the non-equilibrium stress, unlike CollideMrtSoa.
    /// </summary>
    private static void CollideMrt(
        double[,,] f,
        double[,,] fPost,
        int i,
        int j,
        double rho,
        double ux,
        double uy,
        double omega)
    {
        const double s4 = 1.4;
        const double s6 = 1.2;
        const double s7 = 1.2;
        const double s8 = 1.2;
        // s9 and the row-7 rate both equal omega, so this variant follows the configured
        // relaxation time exactly.
        var s9 = omega;

        var mNeq = new double[9];

        for (var k = 0; k < 9; k++)
        {
            double sum = 0;
            for (var j2 = 0; j2 < 9; j2++)
            {
                sum += M[k, j2] * f[j2, i, j];
            }

            mNeq[k] = sum;
        }

        var uSq = ux * ux;
        var vSq = uy * uy;
        var velocitySq = uSq + vSq;

        var m0Eq = rho;
        var m1Eq = (-2.0 * rho) + (3.0 * rho * velocitySq);
        var m2Eq = rho - (3.0 * rho * velocitySq);
        var m3Eq = rho * ux;
        var m4Eq = -rho * ux;
        var m5Eq = rho * uy;
        var m6Eq = -rho * uy;
        var m7Eq = rho * (uSq - vSq);
        var m8Eq = rho * ux * uy;

        mNeq[0] -= 0.0 * (mNeq[0] - m0Eq);
        mNeq[1] -= s4 * (mNeq[1] - m1Eq);
        mNeq[2] -= s6 * (mNeq[2] - m2Eq);
        mNeq[3] -= 0.0 * (mNeq[3] - m3Eq);
        mNeq[4] -= s7 * (mNeq[4] - m4Eq);
        mNeq[5] -= 0.0 * (mNeq[5] - m5Eq);
        mNeq[6] -= s8 * (mNeq[6] - m6Eq);
        mNeq[7] -= omega * (mNeq[7] - m7Eq);
        mNeq[8] -= s9 * (mNeq[8] - m8Eq);

        for (var k = 0; k < 9; k++)
        {
            double sum = 0;
            for (var j2 = 0; j2 < 9; j2++)
            {
                sum += Minv[k, j2] * mNeq[j2];
            }

            fPost[k, i, j] = sum;
        }
    }

    /// <summary>
    /// Array-layout pull streaming. Unlike StreamSoa, populations that would come from outside the
    /// grid stay at the cleared value 0 until an edge rule sets them.
    /// </summary>
    private static void Stream(
        int nx,
        int ny,
        bool[,] isSolid,
        double[,,] fPost,
        double[,,] fNext,
        bool enableParallel,
        ParallelOptions parallelOptions)
    {
        // Fluid cells never pull populations from solid cells (bounce-back).
        // All populations are cleared first so no stale values remain.
        if (!enableParallel)
        {
            for (var k = 0; k < 9; k++)
            {
                for (var i = 0; i < nx; i++)
                {
                    for (var j = 0; j < ny; j++)
                    {
                        fNext[k, i, j] = 0.0;
                    }
                }
            }

            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    if (isSolid[i, j])
                    {
                        continue;
                    }

                    for (var k = 0; k < 9; k++)
                    {
                        var si = i - Ex[k];
                        var sj = j - Ey[k];
                        if (si < 0 || si >= nx || sj < 0 || sj >= ny)
                        {
                            continue;
                        }

                        if (isSolid[si, sj])
                        {
                            fNext[k, i, j] = fPost[Opposite[k], i, j];
                            continue;
                        }

                        fNext[k, i, j] = fPost[k, si, sj];
                    }
                }
            }

            return;
        }

        // Clearing runs as a separate parallel pass, and it finishes before the pull pass starts
        // because Parallel.For returns only when all its iterations are done.
        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                for (var k = 0; k < 9; k++)
                {
                    fNext[k, i, j] = 0.0;
                }
            }
        });

        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                for (var k = 0; k < 9; k++)
                {
                    var si = i - Ex[k];
                    var sj = j - Ey[k];
                    if (si < 0 || si >= nx || sj < 0 || sj >= ny)
                    {
                        continue;
                    }

                    if (isSolid[si, sj])
                    {
                        fNext[k, i, j] = fPost[Opposite[k], i, j];
                        continue;
                    }

                    fNext[k, i, j] = fPost[k, si, sj];
                }
            }
        });
    }

    /// <summary>
    /// Array-layout counterpart of ApplyOuterBoundariesSoa, with the same order: inlet, outflow,
    /// then both side walls, so later sides win at shared corners.
    /// </summary>
    private static void ApplyOuterBoundaries(int nx, int ny, bool[,] isSolid, double[,,] f, BoundaryMapping boundary, LbmParameters parameters)
    {
        ApplyInlet(boundary.Inflow, nx, ny, isSolid, f, parameters);
        ApplyOutflow(boundary.Outflow, nx, ny, isSolid, f, parameters.OutflowBoundary, parameters.InletVelocityX, parameters.InletVelocityY, parameters.OutflowDensity);
        ApplySideBoundary(boundary.WallA, boundary.WallABehavior, nx, ny, isSolid, f, parameters);
        ApplySideBoundary(boundary.WallB, boundary.WallBBehavior, nx, ny, isSolid, f, parameters);
    }

    /// <summary>
    /// Open sides use the outflow model, FreeSlip reflects specularly, and anything else is no-slip
    /// bounce-back.
    /// </summary>
    private static void ApplySideBoundary(DomainSide side, BoundarySideBehavior behavior, int nx, int ny, bool[,] isSolid, double[,,] f, LbmParameters parameters)
    {
        if (behavior == BoundarySideBehavior.Open)
        {
            ApplyOutflow(side, nx, ny, isSolid, f, parameters.OutflowBoundary, parameters.InletVelocityX, parameters.InletVelocityY, parameters.OutflowDensity);
            return;
        }

        if (behavior == BoundarySideBehavior.FreeSlip)
        {
            ApplyFreeSlip(side, nx, ny, isSolid, f);
            return;
        }

        ApplyWall(side, nx, ny, isSolid, f);
    }

    /// <summary>
    /// Array-layout specular reflection with the same population pairs as ApplyFreeSlipSoa.
    /// </summary>
    private static void ApplyFreeSlip(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            switch (side)
            {
                case DomainSide.Left:
                    f[1, i, j] = f[3, i, j];
                    f[5, i, j] = f[6, i, j];
                    f[8, i, j] = f[7, i, j];
                    break;
                case DomainSide.Right:
                    f[3, i, j] = f[1, i, j];
                    f[7, i, j] = f[8, i, j];
                    f[6, i, j] = f[5, i, j];
                    break;
                case DomainSide.Bottom:
                    f[2, i, j] = f[4, i, j];
                    f[5, i, j] = f[8, i, j];
                    f[6, i, j] = f[7, i, j];
                    break;
                case DomainSide.Top:
                    f[4, i, j] = f[2, i, j];
                    f[7, i, j] = f[6, i, j];
                    f[8, i, j] = f[5, i, j];
                    break;
            }
        }
    }

    /// <summary>
    /// Applies sampled values on all four sides in the order Left, Right, Bottom, Top. Bottom and
    /// Top cells in the first and last columns overwrite values the Left and Right passes wrote.
    /// Bottom and Top cells next to those columns read inward neighbours already rewritten there.
    /// </summary>
    private static void ApplySampledOuterBoundariesSoa(int nx, int ny, bool[] isSolid, double[] f, RefinementBoundaryField boundaryField, int cellCount)
    {
        ApplySampledBoundarySoa(DomainSide.Left, nx, ny, isSolid, f, boundaryField.Left, cellCount);
        ApplySampledBoundarySoa(DomainSide.Right, nx, ny, isSolid, f, boundaryField.Right, cellCount);
        ApplySampledBoundarySoa(DomainSide.Bottom, nx, ny, isSolid, f, boundaryField.Bottom, cellCount);
        ApplySampledBoundarySoa(DomainSide.Top, nx, ny, isSolid, f, boundaryField.Top, cellCount);
    }

    /// <summary>
    /// Sample n sits at j = n on the Left and Right sides and at i = n on Bottom and Top. Each
    /// fluid edge cell becomes the equilibrium at a blend of the sample and its inward neighbour,
    /// plus the neighbour's non-equilibrium part.
    /// </summary>
    private static void ApplySampledBoundarySoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, IReadOnlyList<RefinementBoundarySample> samples, int cellCount)
    {
        for (var index = 0; index < samples.Count; index++)
        {
            var (i, j) = GetBoundaryCell(side, index, nx, ny);
            var idx = CellIndex(i, j, ny);
            if (isSolid[idx])
            {
                continue;
            }

            var (interiorI, interiorJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            interiorI = Clamp(interiorI, 0, nx - 1);
            interiorJ = Clamp(interiorJ, 0, ny - 1);
            var interiorIdx = CellIndex(interiorI, interiorJ, ny);

            var sample = samples[index];
            var interiorRho = 0.0;
            var interiorUx = 0.0;
            var interiorUy = 0.0;
            for (var k = 0; k < 9; k++)
            {
                var fk = f[k * cellCount + interiorIdx];
                interiorRho += fk;
                interiorUx += Ex[k] * fk;
                interiorUy += Ey[k] * fk;
            }

            // A non-positive neighbour density is replaced by 1; in that case the velocity sums
            // are kept as they are instead of being divided.
            if (interiorRho <= 0.0)
            {
                interiorRho = 1.0;
            }
            else
            {
                interiorUx /= interiorRho;
                interiorUy /= interiorRho;
            }

            // The sample is sanitised: density 0 or below becomes 1, and each velocity component
            // is limited to [-0.25, 0.25].
            var sampledRho = sample.Rho > 0.0 ? sample.Rho : 1.0;
            var sampledUx = Clamp(sample.Ux, -0.25, 0.25);
            var sampledUy = Clamp(sample.Uy, -0.25, 0.25);
            // Euclidean distance between sample and neighbour across density and both velocity
            // components; the larger it is, the harder the boundary is pulled toward the sample.
            var mismatch = Math.Sqrt(
                ((sampledRho - interiorRho) * (sampledRho - interiorRho)) +
                ((sampledUx - interiorUx) * (sampledUx - interiorUx)) +
                ((sampledUy - interiorUy) * (sampledUy - interiorUy)));

            // Moves part of the way from the neighbour state toward the sample. With weight 0.35,
            // neighbour density 1.0 and sample 1.02, the blended density is 1.007. The blended
            // velocity is clamped again to the same range.
            var blendWeight = ComputeSampledBoundaryBlendWeight(mismatch);
            var blendedRho = interiorRho + ((sampledRho - interiorRho) * blendWeight);
            var blendedUx = Clamp(interiorUx + ((sampledUx - interiorUx) * blendWeight), -0.25, 0.25);
            var blendedUy = Clamp(interiorUy + ((sampledUy - interiorUy) * blendWeight), -0.25, 0.25);

            // Keeping the neighbour's non-equilibrium part preserves its local stress while the
            // equilibrium part moves toward the blended target.
            for (var k = 0; k < 9; k++)
            {
                var targetEq = Equilibrium(k, blendedRho, blendedUx, blendedUy);
                var interiorEq = Equilibrium(k, interiorRho, interiorUx, interiorUy);
                var interiorNeq = f[k * cellCount + interiorIdx] - interiorEq;
                f[k * cellCount + idx] = targetEq + interiorNeq;
            }
        }
    }

    /// <summary>
    /// Maps mismatch to a weight between 0.10 and 0.60. Up to 1e-6 it gives 0.10, from 0.05 upward
    /// it gives 0.60, and in between it rises linearly as 0.10 + 0.50 * (mismatch / 0.05); a
    /// mismatch of 0.025 gives 0.35.
    /// </summary>
    private static double ComputeSampledBoundaryBlendWeight(double mismatch)
    {
        const double minWeight = 0.10;
        const double maxWeight = 0.60;
        const double lowerMismatch = 1e-6;
        const double upperMismatch = 5e-2;

        if (mismatch <= lowerMismatch)
        {
            return minWeight;
        }

        if (mismatch >= upperMismatch)
        {
            return maxWeight;
        }

        var t = mismatch / upperMismatch;
        return minWeight + ((maxWeight - minWeight) * t);
    }

    /// <summary>
    /// Array-layout inlet: equilibrium at density 1 in Equilibrium mode, otherwise Zou/He on the
    /// unknown populations, with velocities from the profile or the uniform inlet value.
    /// </summary>
    private static void ApplyInlet(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, LbmParameters parameters)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            var (ux, uy) = GetInletVelocity(parameters, side, i, j);

            if (parameters.InletBoundary == InletBoundaryModel.Equilibrium)
            {
                for (var k = 0; k < 9; k++)
                {
                    f[k, i, j] = Equilibrium(k, 1.0, ux, uy);
                }

                continue;
            }

            ApplyZouHeVelocity(side, i, j, f, ux, uy);
        }
    }

    /// <summary>
    /// Array-layout outflow dispatch with the same model rules as ApplyOutflowSoa; any unlisted
    /// model falls through to the convective blend.
    /// </summary>
    private static void ApplyOutflow(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, OutflowBoundaryModel outflowBoundary, double inletUx, double inletUy, double outflowRho)
    {
        if (outflowBoundary == OutflowBoundaryModel.ZeroGradient)
        {
            foreach (var (i, j) in SideCells(side, nx, ny))
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                // Inward neighbour, clamped into the grid; on a one-cell-wide grid the cell copies
                // itself.
                var (ii, jj) = side switch
                {
                    DomainSide.Left => (i + 1, j),
                    DomainSide.Right => (i - 1, j),
                    DomainSide.Bottom => (i, j + 1),
                    DomainSide.Top => (i, j - 1),
                    _ => (i, j)
                };

                ii = Clamp(ii, 0, nx - 1);
                jj = Clamp(jj, 0, ny - 1);
                for (var k = 0; k < 9; k++)
                {
                    f[k, i, j] = f[k, ii, jj];
                }
            }

            return;
        }

        if (outflowBoundary == OutflowBoundaryModel.NonEquilibriumExtrapolation)
        {
            ApplyNonEquilibriumExtrapolationOutflow(side, nx, ny, isSolid, f, outflowRho);
            return;
        }

        if (outflowBoundary == OutflowBoundaryModel.FixedDensity)
        {
            ApplyFixedDensityOutflow(side, nx, ny, isSolid, f, outflowRho);
            return;
        }

        ApplyConvectiveOutflow(side, nx, ny, isSolid, f, inletUx, inletUy);
    }

    /// <summary>
    /// Array-layout no-slip bounce-back: each unknown population takes its exact opposite.
    /// </summary>
    private static void ApplyWall(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            switch (side)
            {
                case DomainSide.Left:
                    f[1, i, j] = f[3, i, j];
                    f[5, i, j] = f[7, i, j];
                    f[8, i, j] = f[6, i, j];
                    break;
                case DomainSide.Right:
                    f[3, i, j] = f[1, i, j];
                    f[7, i, j] = f[5, i, j];
                    f[6, i, j] = f[8, i, j];
                    break;
                case DomainSide.Bottom:
                    f[2, i, j] = f[4, i, j];
                    f[5, i, j] = f[7, i, j];
                    f[6, i, j] = f[8, i, j];
                    break;
                case DomainSide.Top:
                    f[4, i, j] = f[2, i, j];
                    f[7, i, j] = f[5, i, j];
                    f[8, i, j] = f[6, i, j];
                    break;
            }
        }
    }

    /// <summary>
    /// Array-layout convective blend toward the inward neighbour with the inlet speed, clamped to
    /// [0, 1], as the weight.
    /// </summary>
    private static void ApplyConvectiveOutflow(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, double inletUx, double inletUy)
    {
        var convectionSpeed = Clamp(Math.Sqrt(inletUx * inletUx + inletUy * inletUy), 0.0, 1.0);
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);

            for (var k = 0; k < 9; k++)
            {
                var current = f[k, i, j];
                var previous = f[k, prevI, prevJ];
                f[k, i, j] = current - (convectionSpeed * (current - previous));
            }
        }
    }

    /// <summary>
    /// Array-layout non-equilibrium extrapolation: equilibrium at rhoOut with the neighbour's
    /// velocity, plus the neighbour's non-equilibrium part.
    /// </summary>
    private static void ApplyNonEquilibriumExtrapolationOutflow(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, double rhoOut)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);

            double localRho = 0;
            double localUx = 0;
            double localUy = 0;
            for (var k = 0; k < 9; k++)
            {
                var fk = f[k, prevI, prevJ];
                localRho += fk;
                localUx += Ex[k] * fk;
                localUy += Ey[k] * fk;
            }

            localUx /= localRho;
            localUy /= localRho;

            for (var k = 0; k < 9; k++)
            {
                var targetEq = Equilibrium(k, rhoOut, localUx, localUy);
                var localEq = Equilibrium(k, localRho, localUx, localUy);
                var neq = f[k, prevI, prevJ] - localEq;
                f[k, i, j] = targetEq + neq;
            }
        }
    }

    /// <summary>
    /// Array-layout fixed-density outflow: pure equilibrium at rhoOut with the neighbour's
    /// velocity.
    /// </summary>
    private static void ApplyFixedDensityOutflow(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, double rhoOut)
    {
        foreach (var (i, j) in SideCells(side, nx, ny))
        {
            if (isSolid[i, j])
            {
                continue;
            }

            var (prevI, prevJ) = side switch
            {
                DomainSide.Left => (i + 1, j),
                DomainSide.Right => (i - 1, j),
                DomainSide.Bottom => (i, j + 1),
                DomainSide.Top => (i, j - 1),
                _ => (i, j)
            };

            prevI = Clamp(prevI, 0, nx - 1);
            prevJ = Clamp(prevJ, 0, ny - 1);

            double localRho = 0;
            double localUx = 0;
            double localUy = 0;
            for (var k = 0; k < 9; k++)
            {
                var fk = f[k, prevI, prevJ];
                localRho += fk;
                localUx += Ex[k] * fk;
                localUy += Ey[k] * fk;
            }

            localUx /= localRho;
            localUy /= localRho;

            for (var k = 0; k < 9; k++)
            {
                f[k, i, j] = Equilibrium(k, rhoOut, localUx, localUy);
            }
        }
    }

    /// <summary>
    /// Damps the band of cells next to the given side by relaxing each fluid cell toward its own
    /// equilibrium. This keeps its density and momentum and shrinks only the non-equilibrium part.
    /// The rate falls linearly from the edge inward; with thickness 4 and strength 0.5, layers 0 to
    /// 3 get 0.5, 0.375, 0.25 and 0.125.
    /// </summary>
    private static void ApplySpongeLayerSoa(DomainSide side, int nx, int ny, bool[] isSolid, double[] f, LbmParameters parameters, int cellCount)
    {
        var layerLimit = side == DomainSide.Left || side == DomainSide.Right ? nx : ny;
        // Thickness is limited to the number of cells across the grid in the damping direction; a
        // thickness of 0 turns the sponge off.
        var thickness = Clamp(parameters.SpongeLayerThickness, 0, layerLimit);
        if (thickness == 0)
        {
            return;
        }

        var strength = Clamp(parameters.SpongeLayerStrength, 0.0, 1.0);
        for (var layer = 0; layer < thickness; layer++)
        {
            // strength is a double, so the expression is evaluated in floating point and does not
            // truncate to zero.
            var t = strength * (thickness - layer) / thickness;
            foreach (var (i, j) in SideCellsWithOffset(side, nx, ny, layer))
            {
                var idx = CellIndex(i, j, ny);
                if (isSolid[idx])
                {
                    continue;
                }

                double rho = 0;
                double ux = 0;
                double uy = 0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = f[k * cellCount + idx];
                    rho += fk;
                    ux += Ex[k] * fk;
                    uy += Ey[k] * fk;
                }

                ux /= rho;
                uy /= rho;
                for (var k = 0; k < 9; k++)
                {
                    var fIdx = k * cellCount + idx;
                    var feq = Equilibrium(k, rho, ux, uy);
                    f[fIdx] = f[fIdx] - (t * (f[fIdx] - feq));
                }
            }
        }
    }

    /// <summary>
    /// Array-layout sponge with the same thickness, strength and linear ramp as
    /// ApplySpongeLayerSoa.
    /// </summary>
    private static void ApplySpongeLayer(DomainSide side, int nx, int ny, bool[,] isSolid, double[,,] f, LbmParameters parameters)
    {
        var layerLimit = side == DomainSide.Left || side == DomainSide.Right ? nx : ny;
        var thickness = Clamp(parameters.SpongeLayerThickness, 0, layerLimit);
        if (thickness == 0)
        {
            return;
        }

        var strength = Clamp(parameters.SpongeLayerStrength, 0.0, 1.0);
        for (var layer = 0; layer < thickness; layer++)
        {
            var t = strength * (thickness - layer) / thickness;
            foreach (var (i, j) in SideCellsWithOffset(side, nx, ny, layer))
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                double rho = 0;
                double ux = 0;
                double uy = 0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = f[k, i, j];
                    rho += fk;
                    ux += Ex[k] * fk;
                    uy += Ey[k] * fk;
                }

                ux /= rho;
                uy /= rho;
                for (var k = 0; k < 9; k++)
                {
                    var feq = Equilibrium(k, rho, ux, uy);
                    f[k, i, j] = f[k, i, j] - (t * (f[k, i, j] - feq));
                }
            }
        }
    }

    /// <summary>
    /// Array-layout diagnostics: density range, peak speed and mean speed over fluid cells, with
    /// zeros when there are none; it does nothing without a callback.
    /// </summary>
    private static void EmitDiagnostics(int iteration, double[,] rho, double[,] ux, double[,] uy, bool[,] isSolid, Action<LbmDiagnostics>? diagnosticsCallback)
    {
        if (diagnosticsCallback is null)
        {
            return;
        }

        var nx = rho.GetLength(0);
        var ny = rho.GetLength(1);
        var minRho = double.PositiveInfinity;
        var maxRho = double.NegativeInfinity;
        double maxSpeed = 0;
        double speedSum = 0;
        var count = 0;

        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    continue;
                }

                var r = rho[i, j];
                if (r < minRho)
                {
                    minRho = r;
                }

                if (r > maxRho)
                {
                    maxRho = r;
                }

                var speed = Math.Sqrt((ux[i, j] * ux[i, j]) + (uy[i, j] * uy[i, j]));
                if (speed > maxSpeed)
                {
                    maxSpeed = speed;
                }

                speedSum += speed;
                count++;
            }
        }

        diagnosticsCallback(new LbmDiagnostics
        {
            Iteration = iteration,
            MinRho = double.IsPositiveInfinity(minRho) ? 0.0 : minRho,
            MaxRho = double.IsNegativeInfinity(maxRho) ? 0.0 : maxRho,
            MaxSpeed = maxSpeed,
            AvgSpeed = count == 0 ? 0.0 : speedSum / count
        });
    }

    /// <summary>
    /// Cells of the row or column offset cells inward from the given side; offset 0 gives the same
    /// cells as SideCells.
    /// </summary>
    private static IEnumerable<(int i, int j)> SideCellsWithOffset(DomainSide side, int nx, int ny, int offset)
    {
        return side switch
        {
            DomainSide.Left => ColumnCells(offset, ny),
            DomainSide.Right => ColumnCells(nx - 1 - offset, ny),
            DomainSide.Bottom => RowCells(offset, nx),
            DomainSide.Top => RowCells(ny - 1 - offset, nx),
            _ => []
        };
    }

    /// <summary>
    /// Array-layout Zou/He velocity inlet with the same formulas as ApplyZouHeVelocitySoa. It reads
    /// f in place, and each formula reads only populations that its case does not overwrite.
    /// </summary>
    private static void ApplyZouHeVelocity(DomainSide side, int i, int j, double[,,] f, double ux, double uy)
    {
        switch (side)
        {
            case DomainSide.Left:
            {
                var rho = (f[0, i, j] + f[2, i, j] + f[4, i, j] + (2.0 * (f[3, i, j] + f[6, i, j] + f[7, i, j]))) / (1.0 - ux);
                f[1, i, j] = f[3, i, j] + (2.0 / 3.0 * rho * ux);
                f[5, i, j] = f[7, i, j] + (0.5 * (f[4, i, j] - f[2, i, j])) + (1.0 / 6.0 * rho * ux) + (0.5 * rho * uy);
                f[8, i, j] = f[6, i, j] + (0.5 * (f[2, i, j] - f[4, i, j])) + (1.0 / 6.0 * rho * ux) - (0.5 * rho * uy);
                break;
            }
            case DomainSide.Right:
            {
                var rho = (f[0, i, j] + f[2, i, j] + f[4, i, j] + (2.0 * (f[1, i, j] + f[5, i, j] + f[8, i, j]))) / (1.0 + ux);
                f[3, i, j] = f[1, i, j] - (2.0 / 3.0 * rho * ux);
                f[7, i, j] = f[5, i, j] + (0.5 * (f[2, i, j] - f[4, i, j])) - (1.0 / 6.0 * rho * ux) - (0.5 * rho * uy);
                f[6, i, j] = f[8, i, j] + (0.5 * (f[4, i, j] - f[2, i, j])) - (1.0 / 6.0 * rho * ux) + (0.5 * rho * uy);
                break;
            }
            case DomainSide.Bottom:
            {
                var rho = (f[0, i, j] + f[1, i, j] + f[3, i, j] + (2.0 * (f[4, i, j] + f[7, i, j] + f[8, i, j]))) / (1.0 - uy);
                f[2, i, j] = f[4, i, j] + (2.0 / 3.0 * rho * uy);
                f[5, i, j] = f[7, i, j] + (0.5 * (f[3, i, j] - f[1, i, j])) + (0.5 * rho * ux) + (1.0 / 6.0 * rho * uy);
                f[6, i, j] = f[8, i, j] + (0.5 * (f[1, i, j] - f[3, i, j])) - (0.5 * rho * ux) + (1.0 / 6.0 * rho * uy);
                break;
            }
            case DomainSide.Top:
            {
                var rho = (f[0, i, j] + f[1, i, j] + f[3, i, j] + (2.0 * (f[2, i, j] + f[5, i, j] + f[6, i, j]))) / (1.0 + uy);
                f[4, i, j] = f[2, i, j] - (2.0 / 3.0 * rho * uy);
                f[7, i, j] = f[5, i, j] + (0.5 * (f[1, i, j] - f[3, i, j])) - (0.5 * rho * ux) - (1.0 / 6.0 * rho * uy);
                f[8, i, j] = f[6, i, j] + (0.5 * (f[3, i, j] - f[1, i, j])) + (0.5 * rho * ux) - (1.0 / 6.0 * rho * uy);
                break;
            }
        }
    }

    /// <summary>
    /// Edge cells of one side: a full column for Left and Right, a full row for Bottom and Top, so
    /// corner cells belong to two sides.
    /// </summary>
    private static IEnumerable<(int i, int j)> SideCells(DomainSide side, int nx, int ny)
    {
        return side switch
        {
            DomainSide.Left => ColumnCells(0, ny),
            DomainSide.Right => ColumnCells(nx - 1, ny),
            DomainSide.Bottom => RowCells(0, nx),
            DomainSide.Top => RowCells(ny - 1, nx),
            _ => []
        };
    }

    /// <summary>
    /// Position of sample n on a side; samples run along j on the Left and Right sides and along i
    /// on Bottom and Top.
    /// </summary>
    private static (int i, int j) GetBoundaryCell(DomainSide side, int sampleIndex, int nx, int ny)
    {
        return side switch
        {
            DomainSide.Left => (0, sampleIndex),
            DomainSide.Right => (nx - 1, sampleIndex),
            DomainSide.Bottom => (sampleIndex, 0),
            DomainSide.Top => (sampleIndex, ny - 1),
            _ => (0, 0)
        };
    }

    /// <summary>
    /// A profile delegate, when set, receives the side and cell and may return a different velocity
    /// for each edge cell.
    /// </summary>
    private static (double ux, double uy) GetInletVelocity(LbmParameters parameters, DomainSide side, int i, int j)
    {
        return parameters.InletProfile is null
            ? (parameters.InletVelocityX, parameters.InletVelocityY)
            : parameters.InletProfile.Invoke(side, i, j);
    }

    /// <summary>
    /// Lazily yields one column; each foreach over SideCells enumerates afresh.
    /// </summary>
    private static IEnumerable<(int i, int j)> ColumnCells(int i, int nyLocal)
    {
        for (var j = 0; j < nyLocal; j++)
        {
            yield return (i, j);
        }
    }

    private static IEnumerable<(int i, int j)> RowCells(int j, int nxLocal)
    {
        for (var i = 0; i < nxLocal; i++)
        {
            yield return (i, j);
        }
    }

    /// <summary>
    /// Array-layout counterpart of UpdateMacroSoa: density and velocity from f for fluid cells,
    /// with density 1 and zero velocity for solid cells.
    /// </summary>
    private static void UpdateMacro(int nx, int ny, bool[,] isSolid, double[,,] f, double[,] rho, double[,] ux, double[,] uy, bool enableParallel, ParallelOptions parallelOptions)
    {
        if (!enableParallel)
        {
            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    if (isSolid[i, j])
                    {
                        rho[i, j] = 1.0;
                        ux[i, j] = 0.0;
                        uy[i, j] = 0.0;
                        continue;
                    }

                    double r = 0;
                    double u = 0;
                    double v = 0;
                    for (var k = 0; k < 9; k++)
                    {
                        var fk = f[k, i, j];
                        r += fk;
                        u += Ex[k] * fk;
                        v += Ey[k] * fk;
                    }

                    rho[i, j] = r;
                    ux[i, j] = u / r;
                    uy[i, j] = v / r;
                }
            }

            return;
        }

        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    rho[i, j] = 1.0;
                    ux[i, j] = 0.0;
                    uy[i, j] = 0.0;
                    continue;
                }

                double r = 0;
                double u = 0;
                double v = 0;
                for (var k = 0; k < 9; k++)
                {
                    var fk = f[k, i, j];
                    r += fk;
                    u += Ex[k] * fk;
                    v += Ey[k] * fk;
                }

                rho[i, j] = r;
                ux[i, j] = u / r;
                uy[i, j] = v / r;
            }
        });
    }

    /// <summary>
    /// Array-layout copy of the current velocity into the previous-step arrays, parallelised by
    /// column when enabled.
    /// </summary>
    private static void CopyVelocity(double[,] ux, double[,] uy, double[,] prevUx, double[,] prevUy, bool enableParallel, ParallelOptions parallelOptions)
    {
        var nx = ux.GetLength(0);
        var ny = ux.GetLength(1);

        if (!enableParallel)
        {
            for (var i = 0; i < nx; i++)
            {
                for (var j = 0; j < ny; j++)
                {
                    prevUx[i, j] = ux[i, j];
                    prevUy[i, j] = uy[i, j];
                }
            }

            return;
        }

        Parallel.For(0, nx, parallelOptions, i =>
        {
            for (var j = 0; j < ny; j++)
            {
                prevUx[i, j] = ux[i, j];
                prevUy[i, j] = uy[i, j];
            }
        });
    }

    /// <summary>
    /// Array-layout speed field with the same rules as ComputeSpeedSoa: 0 in solid cells, and a
    /// range of 0 to 0 when there is no fluid.
    /// </summary>
    private static void ComputeSpeed(int nx, int ny, bool[,] isSolid, double[,] ux, double[,] uy, double[,] speed, out double minSpeed, out double maxSpeed)
    {
        minSpeed = double.PositiveInfinity;
        maxSpeed = double.NegativeInfinity;

        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                if (isSolid[i, j])
                {
                    speed[i, j] = 0.0;
                    continue;
                }

                var value = Math.Sqrt(ux[i, j] * ux[i, j] + uy[i, j] * uy[i, j]);
                speed[i, j] = value;
                if (value < minSpeed)
                {
                    minSpeed = value;
                }

                if (value > maxSpeed)
                {
                    maxSpeed = value;
                }
            }
        }

        if (double.IsPositiveInfinity(minSpeed) || double.IsNegativeInfinity(maxSpeed))
        {
            minSpeed = 0.0;
            maxSpeed = 0.0;
        }
    }

    /// <summary>
    /// Second-order D2Q9 equilibrium with lattice sound speed squared 1/3: W[k] * rho * (1 + 3 e.u
    /// + 4.5 (e.u)^2 - 1.5 u^2). For k = 1, rho = 1 and u = (0.1, 0): (1/9) * (1 + 0.3 + 0.045 -
    /// 0.015) gives about 0.14778.
    /// </summary>
    private static double Equilibrium(int k, double rho, double ux, double uy)
    {
        var eu = (Ex[k] * ux) + (Ey[k] * uy);
        var usq = (ux * ux) + (uy * uy);
        return W[k] * rho * (1.0 + (3.0 * eu) + (4.5 * eu * eu) - (1.5 * usq));
    }
}
