/*
 * Shows a fixed-size dialog for editing legend options and returns either the edited options or a
 * copy of the defaults. TryShow builds the dialog from a clone of the caller's options. It shows
 * the dialog semi-modally over the document's main window, or modally when no window is found. OK
 * runs Confirm, which uses TryBuildOptions to parse and validate every field. Invalid input shows
 * a warning and keeps the dialog open; valid input stores ResultOptions and closes with true.
 * Cancel closes with false, and the caller then receives a fresh clone of its defaults.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using RhinoLbmPlugin.Visualization;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoLbmPlugin.Commands;

internal sealed class LegendSettingsDialog : Dialog<bool>
{
    private readonly CheckBox _useAutoRangeCheckBox;
    private readonly TextBox _titleBox;
    private readonly TextBox _minValueBox;
    private readonly TextBox _maxValueBox;
    private readonly TextBox _segmentCountBox;
    private readonly TextBox _tickCountBox;
    private readonly DropDown _colorMapDropDown;
    private readonly DropDown _displayModeDropDown;
    /// <summary>
    /// Private clone of the caller's options, so nothing the dialog does can change the caller's
    /// instance; it also supplies values for settings the dialog does not expose.
    /// </summary>
    private readonly LegendOptions _defaultOptions;

    public LegendOptions ResultOptions { get; private set; } = new LegendOptions();

    private LegendSettingsDialog(LegendOptions defaultOptions)
    {
        _defaultOptions = defaultOptions.Clone();

        Title = "Legend Settings";
        Padding = new Padding(14);
        ClientSize = new Size(560, 360);
        MinimumSize = new Size(560, 360);
        Resizable = false;

        _useAutoRangeCheckBox = new CheckBox
        {
            Text = "Use automatic range",
            Checked = true
        };
        // The handler is attached after the initial Checked value is set, so it does not fire for
        // that value. The constructor's final UpdateRangeInputState call syncs the starting state
        // instead.
        _useAutoRangeCheckBox.CheckedChanged += (_, _) => UpdateRangeInputState();

        _titleBox = new TextBox { Text = _defaultOptions.Title ?? string.Empty };
        _minValueBox = new TextBox { Text = FormatDouble(_defaultOptions.MinValue), Width = 260 };
        _maxValueBox = new TextBox { Text = FormatDouble(_defaultOptions.MaxValue), Width = 260 };
        _segmentCountBox = new TextBox { Text = _defaultOptions.SegmentCount.ToString(), Width = 260 };
        _tickCountBox = new TextBox { Text = _defaultOptions.TickCount.ToString(), Width = 260 };

        _colorMapDropDown = new DropDown();
        foreach (ColorMapPreset preset in Enum.GetValues(typeof(ColorMapPreset)))
        {
            _colorMapDropDown.Items.Add(ColorMap.GetDisplayName(preset));
        }

        // Dropdown items are added in Enum.GetValues order, so the index in the list equals the
        // position in the enum. If the default preset is not found, IndexOf returns -1, and the
        // clamp selects the first item.
        _colorMapDropDown.SelectedIndex = Math.Max(
            0,
            Array.IndexOf(
                (ColorMapPreset[])Enum.GetValues(typeof(ColorMapPreset)),
                _defaultOptions.ColorMapPreset));

        _displayModeDropDown = new DropDown();
        _displayModeDropDown.Items.Add("Filled legend");
        _displayModeDropDown.Items.Add("Generate contour");
        _displayModeDropDown.SelectedIndex = _defaultOptions.DisplayMode == LegendDisplayMode.Contour ? 1 : 0;

        var okButton = new Button { Text = "OK" };
        okButton.Click += (_, _) => Confirm();

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Click += (_, _) => Close(false);

        DefaultButton = okButton;
        AbortButton = cancelButton;

        var layout = new DynamicLayout
        {
            DefaultSpacing = new Size(12, 10),
            Padding = new Padding(0)
        };

        layout.AddRow(_useAutoRangeCheckBox, null);
        layout.AddRow(
            CreateField("Title", _titleBox),
            CreateField("Color map", _colorMapDropDown));
        layout.AddRow(
            CreateField("Display mode", _displayModeDropDown),
            null);
        layout.AddRow(
            CreateField("Min value", _minValueBox),
            CreateField("Max value", _maxValueBox));
        layout.AddRow(
            CreateField("Segment count", _segmentCountBox),
            CreateField("Tick count", _tickCountBox));
        layout.Add(null);
        layout.AddSeparateRow(null, okButton, cancelButton);

        Content = layout;
        // This must run after the min and max boxes exist. Because the checkbox starts checked,
        // both boxes start disabled.
        UpdateRangeInputState();
    }

    /// <summary>
    /// The return value is never the caller's own instance. A cancelled dialog still yields a clone
    /// of the defaults.
    /// </summary>
    public static LegendOptions Show(RhinoDoc doc, LegendOptions defaultOptions)
    {
        return TryShow(doc, defaultOptions, out LegendOptions result)
            ? result
            : defaultOptions.Clone();
    }

    public static bool TryShow(RhinoDoc doc, LegendOptions defaultOptions, out LegendOptions resultOptions)
    {
        var dialog = new LegendSettingsDialog(defaultOptions);
        Window owner = RhinoEtoApp.MainWindowForDocument(doc);
        // The result is true only when the dialog was closed through Confirm with valid input.
        bool success = owner != null ? ShowDialog(dialog, doc, owner) : dialog.ShowModal();
        resultOptions = success ? dialog.ResultOptions : defaultOptions.Clone();
        return success;
    }

    private void Confirm()
    {
        if (!TryBuildOptions(out LegendOptions options, out string error))
        {
            MessageBox.Show(this, error, Title, MessageBoxType.Warning);
            return;
        }

        ResultOptions = options;
        Close(true);
    }

    private bool TryBuildOptions(out LegendOptions options, out string error)
    {
        // Starts from a clone so unexposed settings carry over. With automatic range on, MinValue
        // and MaxValue keep the default values untouched.
        options = _defaultOptions.Clone();
        error = string.Empty;

        options.Title = _titleBox.Text?.Trim() ?? string.Empty;

        // Checked is nullable, and an indeterminate (null) state counts as unchecked, which means
        // a manual range.
        if (!_useAutoRangeCheckBox.Checked.GetValueOrDefault())
        {
            // Parsing uses the current culture, as FormatDouble does. Both values must parse
            // before either one is assigned, so a failure leaves options unchanged.
            if (!double.TryParse(_minValueBox.Text?.Trim(), out double minValue) ||
                !double.TryParse(_maxValueBox.Text?.Trim(), out double maxValue))
            {
                error = "Min/Max value is invalid.";
                return false;
            }

            options.MinValue = minValue;
            options.MaxValue = maxValue;
        }

        // Example: "1" is rejected, while " 2 " is trimmed and accepted. Non-numeric text fails
        // TryParse and is rejected the same way.
        if (!int.TryParse(_segmentCountBox.Text?.Trim(), out int segmentCount) || segmentCount < 2)
        {
            error = "Segment count must be an integer >= 2.";
            return false;
        }

        if (!int.TryParse(_tickCountBox.Text?.Trim(), out int tickCount) || tickCount < 2)
        {
            error = "Tick count must be an integer >= 2.";
            return false;
        }

        options.SegmentCount = segmentCount;
        options.TickCount = tickCount;
        options.ColorMapPreset = GetSelectedPreset();
        options.DisplayMode = GetSelectedDisplayMode();
        return true;
    }

    private ColorMapPreset GetSelectedPreset()
    {
        ColorMapPreset[] values = (ColorMapPreset[])Enum.GetValues(typeof(ColorMapPreset));
        int index = _colorMapDropDown.SelectedIndex;
        // An index outside the enum range, such as -1 when nothing is selected, falls back to the
        // default preset.
        return index >= 0 && index < values.Length ? values[index] : _defaultOptions.ColorMapPreset;
    }

    private LegendDisplayMode GetSelectedDisplayMode()
    {
        // Index 1 is "Generate contour"; any other index, including none, maps to FilledLegend.
        return _displayModeDropDown.SelectedIndex == 1
            ? LegendDisplayMode.Contour
            : LegendDisplayMode.FilledLegend;
    }

    private void UpdateRangeInputState()
    {
        // The min/max boxes are editable only when automatic range is off.
        bool enabled = !_useAutoRangeCheckBox.Checked.GetValueOrDefault();
        _minValueBox.Enabled = enabled;
        _maxValueBox.Enabled = enabled;
    }

    private static Control CreateField(string label, Control input)
    {
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label { Text = label },
                input
            }
        };
    }

    private static string FormatDouble(double value)
    {
        // "G17" writes enough digits for the text to parse back to the same double. NaN and
        // infinities are shown as "0".
        return RuntimeCompat.IsFinite(value) ? value.ToString("G17") : "0";
    }

    private static bool ShowDialog(LegendSettingsDialog dialog, RhinoDoc doc, Window owner)
    {
        return dialog.ShowSemiModal(doc, owner);
    }
}
