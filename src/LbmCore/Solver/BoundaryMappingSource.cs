/*
 * Wraps one fixed boundary mapping so it can serve as an ILbmBoundarySource.
 */
namespace LbmCore.Solver;

public sealed class BoundaryMappingSource : ILbmBoundarySource
{
    public BoundaryMappingSource(BoundaryMapping mapping)
    {
        Mapping = mapping;
    }

    public BoundaryMapping Mapping { get; }
}
