/*
 * Immutable description of which domain side takes inflow, which takes outflow, and which two
 * lateral sides lie across the flow. Each lateral side carries its own behavior.
 */
namespace LbmCore.Solver;

public struct BoundaryMapping
{
    /// <summary>
    /// Shorthand that gives both lateral sides the same behavior: true makes both Open and false
    /// makes both Wall.
    /// </summary>
    public BoundaryMapping(
        DomainSide inflow,
        DomainSide outflow,
        DomainSide wallA,
        DomainSide wallB,
        bool useOpenLateralBoundaries)
        : this(
            inflow,
            outflow,
            wallA,
            wallB,
            useOpenLateralBoundaries ? BoundarySideBehavior.Open : BoundarySideBehavior.Wall,
            useOpenLateralBoundaries ? BoundarySideBehavior.Open : BoundarySideBehavior.Wall)
    {
    }

    /// <summary>
    /// The two lateral behaviors are independent here, so one side can be a wall while the other
    /// stays open.
    /// </summary>
    public BoundaryMapping(
        DomainSide inflow,
        DomainSide outflow,
        DomainSide wallA,
        DomainSide wallB,
        BoundarySideBehavior wallABehavior,
        BoundarySideBehavior wallBBehavior)
    {
        Inflow = inflow;
        Outflow = outflow;
        WallA = wallA;
        WallB = wallB;
        WallABehavior = wallABehavior;
        WallBBehavior = wallBBehavior;
    }

    public DomainSide Inflow { get; }

    public DomainSide Outflow { get; }

    public DomainSide WallA { get; }

    public DomainSide WallB { get; }

    public BoundarySideBehavior WallABehavior { get; }

    public BoundarySideBehavior WallBBehavior { get; }
}
