/*
 * Scales a wind speed given for a 10-unit reference height to another height with a power law,
 * speed × (height/10)^exponent. The exponent comes from the terrain category, and an unmatched
 * category uses 0.16.
 */
using Rhino.Geometry;

namespace RhinoLbmPlugin.Commands;

internal static class GradientWindProfile
{
    public static double GetExponent(AshraeTerrainCategory category)
    {
        return category switch
        {
            AshraeTerrainCategory.A => 0.33,
            AshraeTerrainCategory.B => 0.22,
            AshraeTerrainCategory.C => 0.16,
            AshraeTerrainCategory.D => 0.10,
            _ => 0.16,
        };
    }

    public static double EvaluateSpeed(double speedAt10m, double analysisHeight, double exponent)
    {
        return EvaluateSpeedAtHeight(speedAt10m, analysisHeight, exponent);
    }

    /// <summary>
    /// Negative speed becomes 0, and a height of zero or less becomes 10, which gives a factor of
    /// 1. Example: 5 at height 40 with exponent 0.16 gives 5 × 4^0.16 ≈ 6.24.
    /// </summary>
    public static double EvaluateSpeedAtHeight(double speedAt10m, double height, double exponent)
    {
        double clippedSpeed = speedAt10m > 0.0 ? speedAt10m : 0.0;
        double clippedHeight = height > 0.0 ? height : 10.0;
        return clippedSpeed * Math.Pow(clippedHeight / 10.0, exponent);
    }
}
