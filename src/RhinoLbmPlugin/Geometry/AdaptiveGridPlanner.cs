using LbmCore.Model;
using Rhino.Geometry;

namespace RhinoLbmPlugin.Geometry;

public sealed class PlannedRefinementBlock
{
    public double MinX { get; init; }

    public double MinY { get; init; }

    public double MaxX { get; init; }

    public double MaxY { get; init; }

    public int Level { get; init; }

    public int RefinementRatio { get; init; }

    public int ParentMinI { get; init; }

    public int ParentMinJ { get; init; }

    public int ParentMaxI { get; init; }

    public int ParentMaxJ { get; init; }
}

public sealed class AdaptiveGridPlan
{
    public AdaptiveGridPlan(IReadOnlyList<PlannedRefinementBlock> blocks)
    {
        Blocks = blocks;
    }

    public IReadOnlyList<PlannedRefinementBlock> Blocks { get; }
}

// Plans refinement blocks: each obstacle's extent grown by the buffer, snapped to whole parent cells,
// overlapping boxes merged.
public static class AdaptiveGridPlanner
{
    private const int MinimumFineCells = 8;

    public static AdaptiveGridPlan Create(
        Plane plane,
        SimulationGrid grid,
        IReadOnlyList<Curve> obstacles,
        int refinementLevel,
        int refinementRatio,
        double bufferDistance)
    {
        // Combined ratio across all levels, e.g. ratio 2 at level 3 gives 8 fine cells per parent
        // cell.
        var ratio = (int)Math.Pow(refinementRatio, refinementLevel);
        // Ceiling division gives the fewest parent cells holding at least MinimumFineCells fine
        // cells: ratio 8 needs 1, ratio 3 needs 3, ratio 2 needs 4.
        var minimumCells = (MinimumFineCells + ratio - 1) / ratio;
        var boxes = new List<(int MinI, int MinJ, int MaxI, int MaxJ)>();

        foreach (var obstacle in obstacles)
        {
            var extent = obstacle.GetBoundingBox(plane);
            // Invalid extents and obstacles lying wholly outside the grid get no block.
            if (!extent.IsValid || extent.Max.X < grid.MinX || extent.Min.X > grid.MaxX || extent.Max.Y < grid.MinY || extent.Min.Y > grid.MaxY)
            {
                continue;
            }

            var (minI, maxI) = Snap(extent.Min.X - bufferDistance, extent.Max.X + bufferDistance, grid.MinX, grid.Dx, grid.Nx, minimumCells);
            var (minJ, maxJ) = Snap(extent.Min.Y - bufferDistance, extent.Max.Y + bufferDistance, grid.MinY, grid.Dy, grid.Ny, minimumCells);
            boxes.Add((minI, minJ, maxI, maxJ));
        }

        // After each merge the scan restarts, because a grown box can now overlap boxes already
        // checked; it repeats until a full pass merges nothing.
        for (var merged = true; merged;)
        {
            merged = false;
            for (var a = 0; a < boxes.Count && !merged; a++)
            {
                for (var b = a + 1; b < boxes.Count && !merged; b++)
                {
                    var (p, q) = (boxes[a], boxes[b]);
                    // Indices are inclusive, so boxes sharing even one cell row or column merge,
                    // while merely adjacent boxes stay separate.
                    if (p.MinI <= q.MaxI && q.MinI <= p.MaxI && p.MinJ <= q.MaxJ && q.MinJ <= p.MaxJ)
                    {
                        boxes[a] = (Math.Min(p.MinI, q.MinI), Math.Min(p.MinJ, q.MinJ), Math.Max(p.MaxI, q.MaxI), Math.Max(p.MaxJ, q.MaxJ));
                        boxes.RemoveAt(b);
                        merged = true;
                    }
                }
            }
        }

        var blocks = boxes.Select(box => new PlannedRefinementBlock
        {
            MinX = grid.MinX + (box.MinI * grid.Dx),
            MinY = grid.MinY + (box.MinJ * grid.Dy),
            MaxX = grid.MinX + ((box.MaxI + 1) * grid.Dx),
            MaxY = grid.MinY + ((box.MaxJ + 1) * grid.Dy),
            Level = refinementLevel,
            RefinementRatio = ratio,
            ParentMinI = box.MinI,
            ParentMinJ = box.MinJ,
            ParentMaxI = box.MaxI,
            ParentMaxJ = box.MaxJ,
        }).ToList();
        return new AdaptiveGridPlan(blocks);
    }

    // Parent cells covering [min, max], clamped to the grid and at least minimumCells wide.
    private static (int Min, int Max) Snap(double min, double max, double origin, double step, int count, int minimumCells)
    {
        // The 1e-9 keeps a bound sitting on a cell edge, give or take rounding, from slipping into
        // the neighbouring cell.
        var first = Math.Clamp((int)Math.Floor(((min - origin) / step) + 1e-9), 0, count - 1);
        // Ceiling minus one picks the last cell the bound reaches into. With origin 0 and step 1,
        // a max of 3.0 gives cell 2, which ends at 3.
        var last = Math.Clamp((int)Math.Ceiling(((max - origin) / step) - 1e-9) - 1, first, count - 1);
        // Growth goes toward the far end first, then backward. The target is capped at count, so
        // first never drops below 0.
        while (last - first + 1 < Math.Min(minimumCells, count))
        {
            if (last < count - 1)
            {
                last++;
            }
            else
            {
                first--;
            }
        }

        return (first, last);
    }
}
