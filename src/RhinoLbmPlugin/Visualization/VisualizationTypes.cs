/*
 * Declares the palette and legend-mode choices, plus a mutable set of legend settings whose Clone
 * copies all eight properties into a new instance.
 */
namespace RhinoLbmPlugin.Visualization
{
  public enum ColorMapPreset
  {
    /// <summary>
    /// Velocity2 is the zero value, so an unset preset is Velocity2 even though LegendOptions
    /// defaults to Viridis.
    /// </summary>
    Velocity2 = 0,
    Viridis,
    Cividis,
    Turbo,
    BuPu,
  }

  public enum LegendDisplayMode
  {
    Continuous = 0,
    /// <summary>
    /// Aliases share values, so FilledLegend equals Continuous and Contour equals Step in any
    /// comparison or switch.
    /// </summary>
    FilledLegend = Continuous,
    Step,
    Contour = Step,
  }

  public sealed class LegendOptions
  {
    public double MinValue { get; set; }

    public double MaxValue { get; set; }

    public int TickCount { get; set; } = 5;

    public int SegmentCount { get; set; } = 32;

    public string Title { get; set; } = string.Empty;

    public string Unit { get; set; } = "m/s";

    public ColorMapPreset ColorMapPreset { get; set; } = ColorMapPreset.Viridis;

    public LegendDisplayMode DisplayMode { get; set; } = LegendDisplayMode.Continuous;

    public LegendOptions Clone()
    {
      return new LegendOptions
      {
        MinValue = MinValue,
        MaxValue = MaxValue,
        TickCount = TickCount,
        SegmentCount = SegmentCount,
        Title = Title,
        Unit = Unit,
        ColorMapPreset = ColorMapPreset,
        DisplayMode = DisplayMode,
      };
    }
  }
}
