namespace LbmCore.Solver;

/// <summary>
/// Has no members, so a source carries its data only through its concrete type.
/// </summary>
public interface ILbmBoundarySource
{
}
