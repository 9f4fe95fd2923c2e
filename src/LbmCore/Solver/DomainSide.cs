namespace LbmCore.Solver;

/// <summary>
/// Edges of the 2D domain: Left and Right bound x, Bottom and Top bound y.
/// </summary>
public enum DomainSide
{
    Left,
    Right,
    Bottom,
    Top
}

public enum BoundarySideBehavior
{
    Wall,
    Open,
    FreeSlip,
    VelocityInlet,
    PressureOutlet
}
