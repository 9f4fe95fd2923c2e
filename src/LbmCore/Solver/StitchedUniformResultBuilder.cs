using LbmCore.Model;

namespace LbmCore.Solver;

public sealed class StitchedUniformResult
{
    public StitchedUniformResult(SimulationGrid grid, LbmResult result)
    {
        Grid = grid;
        Result = result;
    }

    public SimulationGrid Grid { get; }

    public LbmResult Result { get; }
}

// Resamples a composite solve onto one uniform grid over the background domain at the finest ratio.
public static class StitchedUniformResultBuilder
{
    public static StitchedUniformResult Build(CompositeGrid compositeGrid, LbmResult background, IReadOnlyList<LbmResult> refinements, int ratio)
    {
        var source = compositeGrid.BackgroundGrid;
        // A ratio below 1 is treated as 1, so the output is never coarser than the background.
        var scale = Math.Max(1, ratio);
        // The output keeps the same physical extent with scale times the cells per axis: a 100x50
        // background at ratio 4 gives 400x200.
        var grid = new SimulationGrid(source.Nx * scale, source.Ny * scale, source.MinX, source.MinY, source.MaxX, source.MaxY, source.SolidMaskDivisions);
        var ux = new double[grid.Nx, grid.Ny];
        var uy = new double[grid.Nx, grid.Ny];
        var speed = new double[grid.Nx, grid.Ny];
        // Starts from the background residual and becomes the maximum over all refinements below.
        var residual = background.Residual;
        var minSpeed = double.PositiveInfinity;
        var maxSpeed = 0.0;

        for (var i = 0; i < grid.Nx; i++)
        {
            for (var j = 0; j < grid.Ny; j++)
            {
                var (x, y) = grid.CellCenter(i, j);
                var sourceGrid = source;
                var sourceResult = background;
                // A covering block is used only if its position in RefinementBlocks has a matching
                // result; otherwise the background is sampled.
                if (compositeGrid.TryGetCoveringBlock(x, y, out var block) && block is not null)
                {
                    var blockIndex = IndexOf(compositeGrid.RefinementBlocks, block);
                    if (blockIndex >= 0 && blockIndex < refinements.Count)
                    {
                        sourceGrid = block.Grid;
                        sourceResult = refinements[blockIndex];
                    }
                }

                // Picks the nearest source cell as the floor of offset over cell size. Clamping
                // keeps points on or past an edge in range, e.g. offset 0.25 with Dx 0.1 gives
                // index 2.
                var si = Math.Clamp((int)Math.Floor((x - sourceGrid.MinX) / sourceGrid.Dx), 0, sourceGrid.Nx - 1);
                var sj = Math.Clamp((int)Math.Floor((y - sourceGrid.MinY) / sourceGrid.Dy), 0, sourceGrid.Ny - 1);
                grid.IsSolid[i, j] = sourceGrid.IsSolid[si, sj];
                grid.SolidFraction[i, j] = sourceGrid.SolidFraction[si, sj];
                grid.SolidMask[i, j] = sourceGrid.SolidMask[si, sj];
                ux[i, j] = sourceResult.Ux[si, sj];
                uy[i, j] = sourceResult.Uy[si, sj];
                speed[i, j] = sourceResult.Speed[si, sj];
                // Solid cells are left out of the speed range; if every cell is solid, MinSpeed is
                // reported as 0.
                if (!grid.IsSolid[i, j])
                {
                    minSpeed = Math.Min(minSpeed, speed[i, j]);
                    maxSpeed = Math.Max(maxSpeed, speed[i, j]);
                }
            }
        }

        foreach (var refinement in refinements)
        {
            residual = Math.Max(residual, refinement.Residual);
        }

        // Iterations are the background's alone; refinement iteration counts are not merged.
        var result = new LbmResult
        {
            Ux = ux,
            Uy = uy,
            Speed = speed,
            IsSolid = grid.IsSolid,
            Iterations = background.Iterations,
            Residual = residual,
            MinSpeed = double.IsPositiveInfinity(minSpeed) ? 0.0 : minSpeed,
            MaxSpeed = maxSpeed
        };

        return new StitchedUniformResult(grid, result);
    }

    /// <summary>
    /// Matches by reference, so blocks that compare equal still map to their own results. Returns
    /// -1 when the block is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<RefinementBlock> blocks, RefinementBlock block)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (ReferenceEquals(blocks[i], block))
            {
                return i;
            }
        }

        return -1;
    }
}
