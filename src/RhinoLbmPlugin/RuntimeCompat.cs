/*
 * Treats a double as finite unless it is NaN or either infinity.
 */
namespace RhinoLbmPlugin
{
  internal static class RuntimeCompat
  {
    public static bool IsFinite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }
  }
}
