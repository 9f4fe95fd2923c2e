/*
 * Maps a scalar to an opaque color from one of five preset palettes, and converts presets to and
 * from display names. Evaluate sanitizes the range, normalizes the value to a fraction between 0
 * and 1, and hands it to Interpolate. Interpolate blends linearly between the two nearest stops of
 * the chosen palette, which it treats as evenly spaced.
 */
using System;
using Rhino.Display;

namespace RhinoLbmPlugin.Visualization
{
  public static class ColorMap
  {
    /// <summary>
    /// Each palette lists its stops from the low end of the range to the high end; the stops are
    /// spaced evenly whatever their number.
    /// </summary>
    private static readonly Color4f[] ViridisStops =
    {
      new Color4f(0.267004f, 0.004874f, 0.329415f, 1.0f),
      new Color4f(0.229739f, 0.322361f, 0.545706f, 1.0f),
      new Color4f(0.127568f, 0.566949f, 0.550556f, 1.0f),
      new Color4f(0.369214f, 0.788888f, 0.382914f, 1.0f),
      new Color4f(0.993248f, 0.906157f, 0.143936f, 1.0f),
    };

    private static readonly Color4f[] TurboStops =
    {
      new Color4f(0.189950f, 0.071760f, 0.232170f, 1.0f),
      new Color4f(0.163625f, 0.471133f, 0.558148f, 1.0f),
      new Color4f(0.638425f, 0.991253f, 0.236712f, 1.0f),
      new Color4f(0.985301f, 0.501692f, 0.132449f, 1.0f),
      new Color4f(0.479600f, 0.015830f, 0.010550f, 1.0f),
    };

    private static readonly Color4f[] Velocity2Stops =
    {
      new Color4f(0.109804f, 0.113725f, 0.541176f, 1.0f),
      new Color4f(0.070588f, 0.258824f, 0.509804f, 1.0f),
      new Color4f(0.141176f, 0.427451f, 0.721569f, 1.0f),
      new Color4f(0.349020f, 0.650980f, 0.803922f, 1.0f),
      new Color4f(0.925490f, 0.949020f, 0.364706f, 1.0f),
      new Color4f(0.996078f, 0.780392f, 0.301961f, 1.0f),
      new Color4f(1.0f, 0.556863f, 0.262745f, 1.0f),
      new Color4f(0.956863f, 0.329412f, 0.180392f, 1.0f),
      new Color4f(0.533333f, 0.180392f, 0.062745f, 1.0f),
    };

    private static readonly Color4f[] CividisStops =
    {
      new Color4f(0.000000f, 0.135112f, 0.304751f, 1.0f),
      new Color4f(0.263738f, 0.307831f, 0.422789f, 1.0f),
      new Color4f(0.488697f, 0.485318f, 0.471008f, 1.0f),
      new Color4f(0.736488f, 0.680629f, 0.424028f, 1.0f),
      new Color4f(0.995737f, 0.909344f, 0.217772f, 1.0f),
    };

    private static readonly Color4f[] BuPuStops =
    {
      new Color4f(0.968627f, 0.988235f, 0.992157f, 1.0f),
      new Color4f(0.748005f, 0.826744f, 0.901592f, 1.0f),
      new Color4f(0.549020f, 0.585590f, 0.775179f, 1.0f),
      new Color4f(0.532687f, 0.250288f, 0.612641f, 1.0f),
      new Color4f(0.301961f, 0.000000f, 0.294118f, 1.0f),
    };

    private static double Clamp(double value, double min, double max)
    {
      if (value < min)
      {
        return min;
      }

      if (value > max)
      {
        return max;
      }

      return value;
    }

    public static Color4f Evaluate(ColorMapPreset preset, double value, double min, double max)
    {
      // Non-finite inputs are replaced rather than rejected: value and min become 0, and a
      // non-finite max becomes min + 1.
      if (!RuntimeCompat.IsFinite(value))
      {
        value = 0.0;
      }
      if (!RuntimeCompat.IsFinite(min))
      {
        min = 0.0;
      }
      if (!RuntimeCompat.IsFinite(max))
      {
        max = min + 1.0;
      }
      // Equal or inverted bounds get a tiny span so the division can't be by zero; with min = max
      // = 3, any value above 3 maps to the top color and anything at or below 3 to the bottom.
      if (max <= min)
      {
        max = min + 1.0E-12;
      }

      // Out-of-range values clamp to the end colors; for example, min 2, max 6 and value 5 give t
      // = 0.75.
      double t = Clamp((value - min) / (max - min), 0.0, 1.0);

      switch (preset)
      {
        case ColorMapPreset.Velocity2:
          return Interpolate(Velocity2Stops, t);
        case ColorMapPreset.Cividis:
          return Interpolate(CividisStops, t);
        case ColorMapPreset.Turbo:
          return Interpolate(TurboStops, t);
        case ColorMapPreset.BuPu:
          return Interpolate(BuPuStops, t);
        // Viridis and any value outside the enum share this branch.
        default:
          return Interpolate(ViridisStops, t);
      }
    }

    public static string GetDisplayName(ColorMapPreset preset)
    {
      switch (preset)
      {
        case ColorMapPreset.Velocity2:
          return "Velocity2";
        case ColorMapPreset.Cividis:
          return "Cividis";
        case ColorMapPreset.Turbo:
          return "Turbo";
        case ColorMapPreset.BuPu:
          return "BuPu";
        default:
          return "Viridis";
      }
    }

    /// <summary>
    /// Matches the trimmed name case-insensitively against every preset's display name, so " turbo
    /// " parses as Turbo; on failure the out value is Viridis.
    /// </summary>
    public static bool TryParseDisplayName(string name, out ColorMapPreset preset)
    {
      preset = ColorMapPreset.Viridis;
      if (string.IsNullOrWhiteSpace(name))
      {
        return false;
      }

      var presets = (ColorMapPreset[])Enum.GetValues(typeof(ColorMapPreset));
      foreach (ColorMapPreset candidate in presets)
      {
        if (string.Equals(GetDisplayName(candidate), name.Trim(), StringComparison.OrdinalIgnoreCase))
        {
          preset = candidate;
          return true;
        }
      }

      return false;
    }

    private static Color4f Interpolate(Color4f[] stops, double t)
    {
      if (stops.Length == 0)
      {
        return new Color4f(0.0f, 0.0f, 0.0f, 1.0f);
      }

      if (stops.Length == 1)
      {
        return WithAlpha(stops[0]);
      }

      // With five stops and t = 0.3, scaled is 1.2, giving index 1 and blend 0.2, so the result is
      // 80% of stop 1 plus 20% of stop 2. A t of 1 gives index 4, which returns the last stop
      // directly so that index + 1 never runs past the array.
      double scaled = t * (stops.Length - 1);
      int index = (int)Math.Floor(scaled);
      if (index >= stops.Length - 1)
      {
        return WithAlpha(stops[stops.Length - 1]);
      }

      float blend = (float)(scaled - index);
      Color4f a = stops[index];
      Color4f b = stops[index + 1];

      // Alpha is forced to 1 rather than interpolated, so every result is opaque.
      return new Color4f(
        Lerp(a.R, b.R, blend),
        Lerp(a.G, b.G, blend),
        Lerp(a.B, b.B, blend),
        1.0f);
    }

    private static float Lerp(float a, float b, float t)
    {
      return a + ((b - a) * t);
    }

    private static Color4f WithAlpha(Color4f color)
    {
      return new Color4f(color.R, color.G, color.B, 1.0f);
    }
  }
}
