namespace LbmCore.Model;

public sealed class CompositeGrid
{
    public CompositeGrid(SimulationGrid backgroundGrid, IReadOnlyList<RefinementBlock> refinementBlocks)
    {
        BackgroundGrid = backgroundGrid;
        RefinementBlocks = refinementBlocks;
    }

    public SimulationGrid BackgroundGrid { get; }

    public IReadOnlyList<RefinementBlock> RefinementBlocks { get; }

    /// <summary>
    /// Bounds are inclusive and blocks are checked in list order. A point on an edge shared by two
    /// blocks therefore goes to the earlier block.
    /// </summary>
    public bool TryGetCoveringBlock(double x, double y, out RefinementBlock? block)
    {
        foreach (var candidate in RefinementBlocks)
        {
            if (x >= candidate.MinX && x <= candidate.MaxX && y >= candidate.MinY && y <= candidate.MaxY)
            {
                block = candidate;
                return true;
            }
        }

        block = null;
        return false;
    }
}
