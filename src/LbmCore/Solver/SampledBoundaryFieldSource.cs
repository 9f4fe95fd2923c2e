namespace LbmCore.Solver;

/// <summary>
/// Wraps a refinement boundary field as a boundary source and holds the same reference it was
/// given.
/// </summary>
public sealed class SampledBoundaryFieldSource : ILbmBoundarySource
{
    public SampledBoundaryFieldSource(RefinementBoundaryField field)
    {
        Field = field;
    }

    public RefinementBoundaryField Field { get; }
}
