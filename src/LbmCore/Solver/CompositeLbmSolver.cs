/*
 * Runs a coarse D2Q9 background grid with finer refinement blocks, coupling them both ways in each
 * outer iteration. Each block's session is driven by edge values sampled bilinearly from the
 * background. Those values are blended in time over several fine substeps per coarse step, and
 * then the block's averaged state is fed back into the coarse cells it covers. Feedback from all
 * blocks is gathered first and applied afterwards, averaged where blocks overlap. Stopping needs
 * the coarse, fine and interface errors all under the threshold. Results are exported per grid and
 * stitched onto one uniform grid.
 */
using LbmCore.Model;

namespace LbmCore.Solver;

/// <summary>
/// Bundles a composite solve's outputs: the coarse result, one result per refinement block in block
/// order, and the stitched uniform grid with its result.
/// </summary>
public sealed class CompositeSolveResult
{
    public CompositeSolveResult(
        CompositeGrid compositeGrid,
        LbmResult backgroundResult,
        IReadOnlyList<LbmResult> refinementResults,
        SimulationGrid stitchedGrid,
        LbmResult stitchedResult)
    {
        CompositeGrid = compositeGrid;
        BackgroundResult = backgroundResult;
        RefinementResults = refinementResults;
        StitchedGrid = stitchedGrid;
        StitchedResult = stitchedResult;
    }

    public CompositeGrid CompositeGrid { get; }

    public LbmResult BackgroundResult { get; }

    public IReadOnlyList<LbmResult> RefinementResults { get; }

    public SimulationGrid StitchedGrid { get; }

    public LbmResult StitchedResult { get; }
}

public sealed class CompositeLbmSolver
{
    /// <summary>
    /// A single solver creates every session here, coarse and fine; the plain path also uses it
    /// when there are no blocks.
    /// </summary>
    private readonly D2Q9Solver solver = new();

    public CompositeSolveResult Solve(
        CompositeGrid grid,
        LbmParameters parameters,
        BoundaryMapping boundaryMapping,
        Action<int, int, double>? onIteration = null)
    {
        // With no refinement blocks the plain solver runs alone, and its result doubles as the
        // stitched output, whose grid is the background grid itself.
        if (grid.RefinementBlocks.Count == 0)
        {
            var backgroundResult = solver.Solve(grid.BackgroundGrid, parameters, boundaryMapping, onIteration);
            return new CompositeSolveResult(
                grid,
                backgroundResult,
                Array.Empty<LbmResult>(),
                grid.BackgroundGrid,
                backgroundResult);
        }

        // Sessions get a copy of the parameters with diagnostics forced off, because this loop
        // builds its own composite diagnostics.
        var compositeSessionParameters = CreateCompositeSessionParameters(parameters);
        var backgroundSession = solver.CreateSession(grid.BackgroundGrid, compositeSessionParameters, boundaryMapping);
        var blocks = new BlockCoupling[grid.RefinementBlocks.Count];

        // Blocks are set up in list order, and each initial restriction is written into the
        // background at once. A later block's first boundary field therefore already sees coarse
        // cells adjusted by earlier blocks.
        for (var i = 0; i < grid.RefinementBlocks.Count; i++)
        {
            var block = grid.RefinementBlocks[i];
            var boundaryField = BuildBoundaryField(backgroundSession, block);
            var refinementParameters = CreateRefinementParameters(parameters, block.RefinementRatio);
            var session = solver.CreateSession(block.Grid, refinementParameters, boundaryField);
            blocks[i] = new BlockCoupling(block, session);
            var initialRestriction = BuildRestriction(backgroundSession, blocks[i]);
            ApplyPendingUpdates(backgroundSession, initialRestriction.Updates);
        }

        // Used only as the progress maximum reported to onIteration; it is clamped so the reported
        // value is at least 1.
        var maxIterationsPerSolve = Math.Max(1, parameters.MaxIterations);
        var totalResidual = double.MaxValue;
        var lastCoarseResidual = double.MaxValue;
        var lastFineResidual = double.MaxValue;
        var lastInterfaceMismatch = double.MaxValue;
        var iteration = 0;
        // The largest ratio among blocks, at least 1, is passed to the stitcher for both the
        // snapshot and the final uniform grids.
        var largestRatio = 1;

        for (var i = 0; i < grid.RefinementBlocks.Count; i++)
        {
            largestRatio = Math.Max(largestRatio, Math.Max(1, grid.RefinementBlocks[i].RefinementRatio));
        }

        // iteration is reread from the background session after each pass, so this bound applies
        // to that session's count and not to a local pass counter.
        while (iteration < parameters.MaxIterations)
        {
            if (parameters.ShouldCancel?.Invoke() == true)
            {
                throw new OperationCanceledException("LBM solve was canceled.");
            }

            // Edge values are sampled before the coarse step so each block can blend from the old
            // coarse state to the new one across its substeps.
            var blockBoundaryStarts = new RefinementBoundaryField[blocks.Length];
            for (var i = 0; i < blocks.Length; i++)
            {
                blockBoundaryStarts[i] = BuildBoundaryField(backgroundSession, blocks[i].RefinementBlock);
            }

            // The coarse step's own convergence flag is kept, but the coupling checks below can
            // overturn it.
            var converged = backgroundSession.Step();
            lastCoarseResidual = backgroundSession.Residual;
            var fineResidual = 0.0;
            var interfaceMismatch = 0.0;
            var hasUnconvergedCoupling = false;
            var pendingBlockUpdates = new List<CoarseCellUpdate[]>();

            for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
            {
                if (parameters.ShouldCancel?.Invoke() == true)
                {
                    throw new OperationCanceledException("LBM solve was canceled.");
                }

                var block = blocks[blockIndex];
                var startBoundaryField = blockBoundaryStarts[blockIndex];
                var endBoundaryField = BuildBoundaryField(backgroundSession, block.RefinementBlock);
                // A block with ratio r takes up to r fine steps per coarse step; a ratio below 1
                // still gets one.
                var substeps = Math.Max(1, block.RefinementBlock.RefinementRatio);
                var blockResidual = 0.0;

                for (var substep = 0; substep < substeps; substep++)
                {
                    if (parameters.ShouldCancel?.Invoke() == true)
                    {
                        throw new OperationCanceledException("LBM solve was canceled.");
                    }

                    // alpha is (s + 1) / r, so with r = 2 the block first sees the halfway field
                    // and then the end field. The last substep therefore uses the post-step coarse
                    // state.
                    InjectBackgroundBoundary(block, startBoundaryField, endBoundaryField, substep, substeps);
                    // A converged block isn't stepped again, but its boundary is still refreshed
                    // and its residual still counted.
                    if (!block.Session.HasConverged)
                    {
                        block.Session.Step();
                    }

                    blockResidual = Math.Max(blockResidual, block.Session.Residual);

                    // Once the block converges, the remaining substeps for this coarse iteration
                    // are skipped.
                    if (block.Session.HasConverged)
                    {
                        break;
                    }
                }

                if (blockResidual > fineResidual)
                {
                    fineResidual = blockResidual;
                }

                // Both measures compare against the coarse state after this iteration's step but
                // before any feedback is applied, because updates are only collected here. Every
                // block thus restricts against the same coarse field regardless of block order.
                var mismatch = ComputeBoundaryMismatch(backgroundSession, block);
                var restriction = BuildRestriction(backgroundSession, block);
                pendingBlockUpdates.Add(restriction.Updates);
                // A block's interface error is the worse of its edge mismatch and its interior
                // restriction mismatch. Any block above the threshold prevents convergence this
                // iteration.
                var blockTotalResidual = Math.Max(mismatch, restriction.Mismatch);
                if (blockTotalResidual > interfaceMismatch)
                {
                    interfaceMismatch = blockTotalResidual;
                }

                if (blockTotalResidual > parameters.ResidualThreshold)
                {
                    hasUnconvergedCoupling = true;
                }
            }

            // All blocks' feedback lands at once, and a coarse cell covered by more than one block
            // receives the mean of their values.
            ApplyPendingUpdates(backgroundSession, pendingBlockUpdates);

            if (hasUnconvergedCoupling)
            {
                converged = false;
            }

            lastFineResidual = fineResidual;
            lastInterfaceMismatch = interfaceMismatch;
            // The reported residual is the worst of the coarse residual, the largest block
            // residual and the largest interface error.
            totalResidual = Math.Max(Math.Max(lastCoarseResidual, fineResidual), interfaceMismatch);

            iteration = backgroundSession.IterationCount;
            onIteration?.Invoke(iteration, maxIterationsPerSolve, totalResidual);

            if (parameters.ShouldCancel?.Invoke() == true)
            {
                throw new OperationCanceledException("LBM solve was canceled.");
            }

            // Diagnostics fire on iterations 1, 1 + stride, 1 + 2·stride and so on; stride 10
            // gives 1, 11, 21. A stride below 1 is treated as 1.
            if (parameters.EnableDiagnostics && parameters.DiagnosticsCallback != null &&
                (iteration - 1) % Math.Max(1, parameters.DiagnosticsStride) == 0)
            {
                var diagnostics = CreateCompositeDiagnostics(
                    backgroundSession,
                    iteration,
                    totalResidual,
                    lastCoarseResidual,
                    lastFineResidual,
                    lastInterfaceMismatch);
                parameters.DiagnosticsCallback(diagnostics);
            }

            // Snapshots fire on multiples of the stride, so stride 50 gives 50, 100 and so on; a
            // stride of zero or less turns them off. When the composite callback is set it takes
            // precedence, and the plain callback then receives nothing.
            if (parameters.SnapshotStride > 0 &&
                iteration > 0 &&
                iteration % parameters.SnapshotStride == 0)
            {
                var snapshotBackground = backgroundSession.ExportResult();
                var snapshotRefinements = new LbmResult[blocks.Length];
                for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
                {
                    snapshotRefinements[blockIndex] = blocks[blockIndex].Session.ExportResult();
                }

                var snapshotStitched = StitchedUniformResultBuilder.Build(
                    grid,
                    snapshotBackground,
                    snapshotRefinements,
                    largestRatio);
                if (parameters.CompositeSnapshotCallback != null)
                {
                    parameters.CompositeSnapshotCallback(
                        new CompositeSolveResult(grid, snapshotBackground, snapshotRefinements, snapshotStitched.Grid, snapshotStitched.Result),
                        iteration);
                }
                else
                {
                    parameters.SnapshotCallback?.Invoke(snapshotStitched.Result, iteration);
                }
            }

            // Leaving the loop needs the coarse step converged with no block over the threshold,
            // plus the fine residual and interface error both at or under it.
            if (converged && fineResidual <= parameters.ResidualThreshold && interfaceMismatch <= parameters.ResidualThreshold)
            {
                break;
            }
        }

        // Results are exported whether the loop ended by convergence or by reaching MaxIterations;
        // a cancel throws instead and exports nothing.
        var finalBackground = backgroundSession.ExportResult();
        var refinementResults = new LbmResult[blocks.Length];
        for (var i = 0; i < blocks.Length; i++)
        {
            refinementResults[i] = blocks[i].Session.ExportResult();
        }

        var stitched = StitchedUniformResultBuilder.Build(grid, finalBackground, refinementResults, largestRatio);

        return new CompositeSolveResult(grid, finalBackground, refinementResults, stitched.Grid, stitched.Result);
    }

    /// <summary>
    /// Copies the listed settings one by one with diagnostics forced off. Any setting not listed,
    /// such as snapshot stride and callbacks, keeps its default in the copy.
    /// </summary>
    private static LbmParameters CreateCompositeSessionParameters(LbmParameters parameters)
    {
        return new LbmParameters
        {
            RelaxationTime = parameters.RelaxationTime,
            MaxIterations = parameters.MaxIterations,
            ResidualThreshold = parameters.ResidualThreshold,
            InletVelocityX = parameters.InletVelocityX,
            InletVelocityY = parameters.InletVelocityY,
            InletProfile = parameters.InletProfile,
            CollisionModel = parameters.CollisionModel,
            InletBoundary = parameters.InletBoundary,
            OutflowBoundary = parameters.OutflowBoundary,
            OutflowDensity = parameters.OutflowDensity,
            BounceBack = parameters.BounceBack,
            EnableSpongeLayer = parameters.EnableSpongeLayer,
            SpongeLayerThickness = parameters.SpongeLayerThickness,
            SpongeLayerStrength = parameters.SpongeLayerStrength,
            EnableDiagnostics = false,
            DiagnosticsStride = parameters.DiagnosticsStride,
            DiagnosticsCallback = parameters.DiagnosticsCallback,
            ShouldCancel = parameters.ShouldCancel,
            EnableParallel = parameters.EnableParallel,
            ParallelThreadCount = parameters.ParallelThreadCount
        };
    }

    /// <summary>
    /// Fine sessions step up to ratio times per coarse iteration, so their cap is scaled; 1000 with
    /// ratio 4 gives 4000. Math.Max keeps the original cap whenever the product comes out smaller.
    /// </summary>
    private static LbmParameters CreateRefinementParameters(LbmParameters parameters, int refinementRatio)
    {
        var ratio = Math.Max(1, refinementRatio);
        var scaled = CreateCompositeSessionParameters(parameters);
        scaled.MaxIterations = Math.Max(parameters.MaxIterations, parameters.MaxIterations * ratio);
        return scaled;
    }

    /// <summary>
    /// Samples the background at the centres of the block's outermost fine cells. Left and Right
    /// get one sample per fine row (Ny), and Bottom and Top get one per fine column (Nx). Corner
    /// cells appear in both a column list and a row list.
    /// </summary>
    private static RefinementBoundaryField BuildBoundaryField(D2Q9Solver.LbmSolverSession backgroundSession, RefinementBlock block)
    {
        var grid = block.Grid;
        var left = new RefinementBoundarySample[grid.Ny];
        var right = new RefinementBoundarySample[grid.Ny];
        var bottom = new RefinementBoundarySample[grid.Nx];
        var top = new RefinementBoundarySample[grid.Nx];
        for (var j = 0; j < grid.Ny; j++)
        {
            left[j] = SampleBackground(backgroundSession, grid.MinX + 0.5 * grid.Dx, grid.MinY + (j + 0.5) * grid.Dy);
            right[j] = SampleBackground(backgroundSession, grid.MaxX - 0.5 * grid.Dx, grid.MinY + (j + 0.5) * grid.Dy);
        }

        for (var i = 0; i < grid.Nx; i++)
        {
            bottom[i] = SampleBackground(backgroundSession, grid.MinX + (i + 0.5) * grid.Dx, grid.MinY + 0.5 * grid.Dy);
            top[i] = SampleBackground(backgroundSession, grid.MinX + (i + 0.5) * grid.Dx, grid.MaxY - 0.5 * grid.Dy);
        }

        return new RefinementBoundaryField(left, right, bottom, top);
    }

    private static void InjectBackgroundBoundary(
        BlockCoupling block,
        RefinementBoundaryField startBoundaryField,
        RefinementBoundaryField endBoundaryField,
        int substep,
        int substeps)
    {
        // Fraction of the way from the start field to the end field for this substep; with a
        // single substep the block jumps straight to the end field.
        var alpha = substeps <= 1
            ? 1.0
            : (substep + 1.0) / substeps;
        block.Session.SetBoundaryField(InterpolateBoundaryField(startBoundaryField, endBoundaryField, alpha));
    }

    private static RefinementBoundaryField InterpolateBoundaryField(
        RefinementBoundaryField start,
        RefinementBoundaryField end,
        double alpha)
    {
        return new RefinementBoundaryField(
            InterpolateSamples(start.Left, end.Left, alpha),
            InterpolateSamples(start.Right, end.Right, alpha),
            InterpolateSamples(start.Bottom, end.Bottom, alpha),
            InterpolateSamples(start.Top, end.Top, alpha));
    }

    /// <summary>
    /// Blends each sample linearly between start and end; if the lists differ in length, only the
    /// shorter count is kept.
    /// </summary>
    private static RefinementBoundarySample[] InterpolateSamples(
        IReadOnlyList<RefinementBoundarySample> start,
        IReadOnlyList<RefinementBoundarySample> end,
        double alpha)
    {
        var count = Math.Min(start.Count, end.Count);
        var interpolated = new RefinementBoundarySample[count];
        for (var i = 0; i < count; i++)
        {
            interpolated[i] = new RefinementBoundarySample(
                Blend(start[i].Ux, end[i].Ux, alpha),
                Blend(start[i].Uy, end[i].Uy, alpha),
                Blend(start[i].Rho, end[i].Rho, alpha));
        }

        return interpolated;
    }

    /// <summary>
    /// Root mean square difference between the block's own edge cells and the background sampled at
    /// the same centres. Each perimeter cell is counted once: the full left column, the right
    /// column when Nx &gt; 1, then the bottom and top rows without corners. For Nx = 4 and Ny = 3
    /// that is 3 + 3 + 2·2 = 10 cells.
    /// </summary>
    private static double ComputeBoundaryMismatch(
        D2Q9Solver.LbmSolverSession backgroundSession,
        BlockCoupling block)
    {
        var grid = block.RefinementBlock.Grid;
        var mismatch = 0.0;
        var count = 0;

        for (var j = 0; j < grid.Ny; j++)
        {
            AccumulateMismatch(block.Session, backgroundSession, 0, j, grid.MinX + 0.5 * grid.Dx, grid.MinY + (j + 0.5) * grid.Dy, ref mismatch, ref count);
        }

        if (grid.Nx > 1)
        {
            for (var j = 0; j < grid.Ny; j++)
            {
                AccumulateMismatch(block.Session, backgroundSession, grid.Nx - 1, j, grid.MaxX - 0.5 * grid.Dx, grid.MinY + (j + 0.5) * grid.Dy, ref mismatch, ref count);
            }
        }

        if (grid.Ny > 1)
        {
            for (var i = 1; i < grid.Nx - 1; i++)
            {
                AccumulateMismatch(block.Session, backgroundSession, i, 0, grid.MinX + (i + 0.5) * grid.Dx, grid.MinY + 0.5 * grid.Dy, ref mismatch, ref count);
                AccumulateMismatch(block.Session, backgroundSession, i, grid.Ny - 1, grid.MinX + (i + 0.5) * grid.Dx, grid.MaxY - 0.5 * grid.Dy, ref mismatch, ref count);
            }
        }

        // Returns zero when no cell was compared, so there is no division by zero.
        return count == 0 ? 0.0 : Math.Sqrt(mismatch / count);
    }

    private static void AccumulateMismatch(
        D2Q9Solver.LbmSolverSession fineSession,
        D2Q9Solver.LbmSolverSession backgroundSession,
        int fineI,
        int fineJ,
        double x,
        double y,
        ref double mismatch,
        ref int count)
    {
        var background = SampleBackground(backgroundSession, x, y);
        var fineSample = fineSession.SampleMacroscopicState(fineI, fineJ);
        var rhoDiff = background.Rho - fineSample.Rho;
        var uxDiff = background.Ux - fineSample.Ux;
        var uyDiff = background.Uy - fineSample.Uy;
        // Squared errors of density and both velocity components are summed per cell; the caller
        // divides by count and takes the root.
        mismatch += (rhoDiff * rhoDiff) + (uxDiff * uxDiff) + (uyDiff * uyDiff);
        count++;
    }

    /// <summary>
    /// Feeds a block back to the coarse grid. Each coarse cell in the parent range maps to a ratio
    /// × ratio patch of fine cells, and the patch's mean state is compared with the coarse cell.
    /// The coarse cell is then pulled toward that mean by a weight that grows with the gap. Returns
    /// the proposed updates and the RMS gap over all covered coarse cells.
    /// </summary>
    private static RestrictionResult BuildRestriction(
        D2Q9Solver.LbmSolverSession backgroundSession,
        BlockCoupling block)
    {
        var rb = block.RefinementBlock;
        var ratio = Math.Max(1, rb.RefinementRatio);
        var mismatch = 0.0;
        var mismatchCount = 0;
        var updates = new List<CoarseCellUpdate>();

        for (var bi = rb.ParentMinI; bi <= rb.ParentMaxI; bi++)
        {
            for (var bj = rb.ParentMinJ; bj <= rb.ParentMaxJ; bj++)
            {
                // Fine patch origin: coarse cell ParentMinI maps to fine index 0 and the next to
                // ratio, so ratio 2 and bi = ParentMinI + 3 start at fine column 6.
                var fineStartI = (bi - rb.ParentMinI) * ratio;
                var fineStartJ = (bj - rb.ParentMinJ) * ratio;

                var fineSumRho = 0.0;
                var fineSumUx = 0.0;
                var fineSumUy = 0.0;
                var sampleCount = 0;
                for (var i = 0; i < ratio; i++)
                {
                    for (var j = 0; j < ratio; j++)
                    {
                        var fineSample = block.Session.SampleMacroscopicState(fineStartI + i, fineStartJ + j);
                        fineSumRho += fineSample.Rho;
                        fineSumUx += fineSample.Ux;
                        fineSumUy += fineSample.Uy;
                        sampleCount++;
                    }
                }

                // sampleCount is ratio², at least 1, so these divisions are always defined.
                var avgFineRho = fineSumRho / sampleCount;
                var avgFineUx = fineSumUx / sampleCount;
                var avgFineUy = fineSumUy / sampleCount;

                var coarseSample = backgroundSession.SampleMacroscopicState(bi, bj);

                var rhoDiff = coarseSample.Rho - avgFineRho;
                var uxDiff = coarseSample.Ux - avgFineUx;
                var uyDiff = coarseSample.Uy - avgFineUy;
                var cellMismatch = Math.Sqrt((rhoDiff * rhoDiff) + (uxDiff * uxDiff) + (uyDiff * uyDiff));
                mismatch += (rhoDiff * rhoDiff) + (uxDiff * uxDiff) + (uyDiff * uyDiff);
                mismatchCount++;

                // Example: coarse rho 1.00 against a fine mean of 1.02 with equal velocities gives
                // cellMismatch 0.02. The weight is then 0.1 + 0.4·0.4 = 0.26, and the new rho is
                // 1.0052.
                var blendWeight = ComputeRestrictionBlendWeight(cellMismatch);
                var blendedRho = Blend(coarseSample.Rho, avgFineRho, blendWeight);
                var blendedUx = Blend(coarseSample.Ux, avgFineUx, blendWeight);
                var blendedUy = Blend(coarseSample.Uy, avgFineUy, blendWeight);

                // No update is made when the blended state is within 1e-9 of the current coarse
                // state in all three quantities.
                if (!IsNegligibleUpdate(coarseSample, blendedRho, blendedUx, blendedUy))
                {
                    updates.Add(new CoarseCellUpdate(
                        bi,
                        bj,
                        blendedRho,
                        blendedUx,
                        blendedUy));
                }
            }
        }

        // The returned mismatch is the RMS over covered coarse cells, computed before blending,
        // and zero when the parent range is empty.
        return new RestrictionResult(updates.ToArray(), mismatchCount == 0 ? 0.0 : Math.Sqrt(mismatch / mismatchCount));
    }

    /// <summary>
    /// Averages updates from several blocks per coarse cell before writing, so overlapping blocks
    /// don't overwrite each other. For example, rho 1.01 from one block and 1.03 from another
    /// writes 1.02. Each touched cell is written once, in dictionary order.
    /// </summary>
    private static void ApplyPendingUpdates(
        D2Q9Solver.LbmSolverSession backgroundSession,
        IReadOnlyList<CoarseCellUpdate[]> pendingUpdates)
    {
        var accumulated = new Dictionary<long, AccumulatedUpdate>();
        for (var blockIndex = 0; blockIndex < pendingUpdates.Count; blockIndex++)
        {
            var updates = pendingUpdates[blockIndex];
            foreach (var update in updates)
            {
                var key = MakeCellKey(update.I, update.J);
                if (accumulated.TryGetValue(key, out var existing))
                {
                    accumulated[key] = new AccumulatedUpdate(
                        existing.I,
                        existing.J,
                        existing.RhoSum + update.Rho,
                        existing.UxSum + update.Ux,
                        existing.UySum + update.Uy,
                        existing.Count + 1);
                }
                else
                {
                    accumulated.Add(key, new AccumulatedUpdate(update.I, update.J, update.Rho, update.Ux, update.Uy, 1));
                }
            }
        }

        foreach (var update in accumulated.Values)
        {
            backgroundSession.ApplyMacroscopicState(
                update.I,
                update.J,
                update.RhoSum / update.Count,
                update.UxSum / update.Count,
                update.UySum / update.Count);
        }
    }

    /// <summary>
    /// Running sums and a count for one coarse cell while updates from several blocks are merged.
    /// </summary>
    private readonly struct AccumulatedUpdate
    {
        public AccumulatedUpdate(int i, int j, double rhoSum, double uxSum, double uySum, int count)
        {
            I = i;
            J = j;
            RhoSum = rhoSum;
            UxSum = uxSum;
            UySum = uySum;
            Count = count;
        }

        public int I { get; }

        public int J { get; }

        public double RhoSum { get; }

        public double UxSum { get; }

        public double UySum { get; }

        public int Count { get; }
    }

    /// <summary>
    /// Packs i into the upper 32 bits and j into the lower 32; the uint cast stops a negative j
    /// from sign-extending over i. For example, (2, 5) becomes 0x0000000200000005.
    /// </summary>
    private static long MakeCellKey(int i, int j)
    {
        return unchecked(((long)i << 32) | (uint)j);
    }

    /// <summary>
    /// Writes one block's updates straight into the background in list order with no averaging;
    /// this overload serves the initial restriction during setup.
    /// </summary>
    private static void ApplyPendingUpdates(
        D2Q9Solver.LbmSolverSession backgroundSession,
        IReadOnlyList<CoarseCellUpdate> updates)
    {
        for (var i = 0; i < updates.Count; i++)
        {
            var update = updates[i];
            backgroundSession.ApplyMacroscopicState(update.I, update.J, update.Rho, update.Ux, update.Uy);
        }
    }

    /// <summary>
    /// Linear interpolation where weight 0 returns the coarse value and 1 the fine value. It is
    /// also reused for time blending, with the start field in the coarse slot.
    /// </summary>
    private static double Blend(double coarseValue, double fineValue, double weight)
    {
        return coarseValue + ((fineValue - coarseValue) * weight);
    }

    /// <summary>
    /// The weight rises linearly from 0.1 to 0.5 as cellMismatch goes from near zero to 0.05 and
    /// stays at 0.5 above that. A coarse cell therefore never moves more than halfway toward the
    /// fine mean in one pass.
    /// </summary>
    private static double ComputeRestrictionBlendWeight(double cellMismatch)
    {
        if (cellMismatch <= 1e-6)
        {
            return 0.1;
        }

        if (cellMismatch >= 0.05)
        {
            return 0.5;
        }

        return 0.1 + (0.4 * (cellMismatch / 0.05));
    }

    private static bool IsNegligibleUpdate(
        RefinementBoundarySample coarseSample,
        double rho,
        double ux,
        double uy)
    {
        const double epsilon = 1e-9;
        return Math.Abs(coarseSample.Rho - rho) <= epsilon &&
               Math.Abs(coarseSample.Ux - ux) <= epsilon &&
               Math.Abs(coarseSample.Uy - uy) <= epsilon;
    }

    /// <summary>
    /// Proposed coarse updates from one block, plus that block's RMS restriction mismatch.
    /// </summary>
    private readonly struct RestrictionResult
    {
        public RestrictionResult(CoarseCellUpdate[] updates, double mismatch)
        {
            Updates = updates;
            Mismatch = mismatch;
        }

        public CoarseCellUpdate[] Updates { get; }

        public double Mismatch { get; }
    }

    /// <summary>
    /// Target density and velocity for coarse cell (I, J).
    /// </summary>
    private readonly struct CoarseCellUpdate
    {
        public CoarseCellUpdate(int i, int j, double rho, double ux, double uy)
        {
            I = i;
            J = j;
            Rho = rho;
            Ux = ux;
            Uy = uy;
        }

        public int I { get; }

        public int J { get; }

        public double Rho { get; }

        public double Ux { get; }

        public double Uy { get; }
    }

    /// <summary>
    /// Density and speed statistics cover only the background grid's fluid cells; blocks contribute
    /// only through the residuals passed in.
    /// </summary>
    private static LbmDiagnostics CreateCompositeDiagnostics(
        D2Q9Solver.LbmSolverSession backgroundSession,
        int iteration,
        double compositeResidual,
        double coarseResidual,
        double fineResidual,
        double interfaceMismatch)
    {
        var grid = backgroundSession.Grid;
        var minRho = double.MaxValue;
        var maxRho = double.MinValue;
        var maxSpeed = 0.0;
        var speedSum = 0.0;
        var fluidCount = 0;

        for (var i = 0; i < grid.Nx; i++)
        {
            for (var j = 0; j < grid.Ny; j++)
            {
                if (grid.IsSolid[i, j])
                {
                    continue;
                }

                var sample = backgroundSession.SampleMacroscopicState(i, j);
                var rho = sample.Rho;
                var speed = Math.Sqrt((sample.Ux * sample.Ux) + (sample.Uy * sample.Uy));

                if (rho < minRho)
                {
                    minRho = rho;
                }

                if (rho > maxRho)
                {
                    maxRho = rho;
                }

                if (speed > maxSpeed)
                {
                    maxSpeed = speed;
                }

                speedSum += speed;
                fluidCount++;
            }
        }

        // With no fluid cells the minimum and maximum would stay at their MaxValue and MinValue
        // starting points, so both are reported as zero.
        if (fluidCount == 0)
        {
            minRho = 0.0;
            maxRho = 0.0;
        }

        return new LbmDiagnostics
        {
            Iteration = iteration,
            MinRho = minRho,
            MaxRho = maxRho,
            MaxSpeed = maxSpeed,
            AvgSpeed = fluidCount == 0 ? 0.0 : speedSum / fluidCount,
            CompositeResidual = compositeResidual,
            CoarseResidual = coarseResidual,
            FineResidual = fineResidual,
            InterfaceMismatch = interfaceMismatch
        };
    }

    /// <summary>
    /// Bilinear interpolation between the four background cell centres around (x, y). gx is the
    /// position in cell units from the first centre, so x = MinX + 1.25·Dx gives gx = 0.75, i0 = 0,
    /// i1 = 1 and tx = 0.75. Outside the range of centres, indices and weights are clamped, which
    /// holds the nearest edge value constant.
    /// </summary>
    private static RefinementBoundarySample SampleBackground(
        D2Q9Solver.LbmSolverSession backgroundSession,
        double x,
        double y)
    {
        var grid = backgroundSession.Grid;
        var gx = ((x - grid.MinX) / grid.Dx) - 0.5;
        var gy = ((y - grid.MinY) / grid.Dy) - 0.5;

        var i0 = Clamp((int)Math.Floor(gx), 0, grid.Nx - 1);
        var j0 = Clamp((int)Math.Floor(gy), 0, grid.Ny - 1);
        var i1 = Clamp(i0 + 1, 0, grid.Nx - 1);
        var j1 = Clamp(j0 + 1, 0, grid.Ny - 1);

        var tx = Clamp01(gx - i0);
        var ty = Clamp01(gy - j0);

        var s00 = backgroundSession.SampleMacroscopicState(i0, j0);
        var s10 = backgroundSession.SampleMacroscopicState(i1, j0);
        var s01 = backgroundSession.SampleMacroscopicState(i0, j1);
        var s11 = backgroundSession.SampleMacroscopicState(i1, j1);

        var w00 = (1.0 - tx) * (1.0 - ty);
        var w10 = tx * (1.0 - ty);
        var w01 = (1.0 - tx) * ty;
        var w11 = tx * ty;

        return new RefinementBoundarySample(
            (s00.Ux * w00) + (s10.Ux * w10) + (s01.Ux * w01) + (s11.Ux * w11),
            (s00.Uy * w00) + (s10.Uy * w10) + (s01.Uy * w01) + (s11.Uy * w11),
            (s00.Rho * w00) + (s10.Rho * w10) + (s01.Rho * w01) + (s11.Rho * w11));
    }

    private static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        return value > 1 ? 1 : value;
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }

    /// <summary>
    /// Pairs a refinement block with the fine session that solves it.
    /// </summary>
    private sealed class BlockCoupling
    {
        public BlockCoupling(RefinementBlock refinementBlock, D2Q9Solver.LbmSolverSession session)
        {
            RefinementBlock = refinementBlock;
            Session = session;
        }

        public RefinementBlock RefinementBlock { get; }

        public D2Q9Solver.LbmSolverSession Session { get; }
    }
}
