namespace RhinoLbmPlugin.Commands;

/// <summary>
/// Terrain category letters A to D; underlying values follow declaration order from 0.
/// </summary>
internal enum AshraeTerrainCategory
{
    A,
    B,
    C,
    D,
}
