using LbmCore.Model;

namespace LbmCore.Solver;

/// <summary>
/// A session is disposable, so whoever creates it owns it and must dispose it after stepping.
/// </summary>
public interface ILbmSolverSession : IDisposable
{
    bool Step(Action<int, int, double>? progress = null);

    LbmResult RunToCompletion(Action<int, int, double>? progress = null);

    LbmResult ExportResult();
}

public interface ILbmSolverBackend
{
    string Name { get; }

    bool IsSupported(LbmParameters parameters, out string? reason);

    LbmResult Solve(SimulationGrid grid, LbmParameters parameters, ILbmBoundarySource boundarySource, Action<int, int, double>? progress = null);

    ILbmSolverSession CreateSession(SimulationGrid grid, LbmParameters parameters, ILbmBoundarySource boundarySource);
}
