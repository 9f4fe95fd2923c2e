namespace LbmCore.Model;

/// <summary>
/// The parent indices give an inclusive range of background cells. Restriction reads fine cells (bi
/// - ParentMinI) * ratio onward, so Grid needs at least (ParentMaxI - ParentMinI + 1) * ratio cells
/// per axis. A ratio below 1 is treated as 1.
/// </summary>
public sealed class RefinementBlock
{
    public RefinementBlock(
        double minX,
        double minY,
        double maxX,
        double maxY,
        int level,
        int refinementRatio,
        int parentMinI,
        int parentMinJ,
        int parentMaxI,
        int parentMaxJ,
        SimulationGrid grid)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        Level = level;
        RefinementRatio = refinementRatio;
        ParentMinI = parentMinI;
        ParentMinJ = parentMinJ;
        ParentMaxI = parentMaxI;
        ParentMaxJ = parentMaxJ;
        Grid = grid;
    }

    public double MinX { get; }

    public double MinY { get; }

    public double MaxX { get; }

    public double MaxY { get; }

    public int Level { get; }

    public int RefinementRatio { get; }

    public int ParentMinI { get; }

    public int ParentMinJ { get; }

    public int ParentMaxI { get; }

    public int ParentMaxJ { get; }

    public SimulationGrid Grid { get; }
}
