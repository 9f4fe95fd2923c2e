// Stand-in for Eto.Forms (Eto, Rhino's UI toolkit). Controls keep their properties and raise their
// events; layouts keep their children in order. ShowModal() lists the dialog on standard output and
// reads lines from Console.In: "n" clicks button n, "n=value" sets the text of a text box, the
// checked state of a check box or the selected index of a drop-down; an empty line or the end of
// input leaves the dialog.
using System.Globalization;
using Eto.Drawing;

namespace Eto.Forms;

public enum Orientation
{
    Vertical
}

public enum HorizontalAlignment
{
    Stretch
}

public enum MessageBoxType
{
    Information,
    Warning
}

public class Control
{
    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;

    public int Width { get; set; } = -1;

    public int Height { get; set; } = -1;

    public Color BackgroundColor { get; set; }

    internal virtual IEnumerable<Control> Leaves()
    {
        yield return this;
    }

    internal virtual string Describe() => GetType().Name;
}

public class TextControl : Control
{
    public string Text { get; set; } = string.Empty;

    internal override string Describe() => GetType().Name + ": " + Text;
}

public sealed class Label : TextControl
{
}

public sealed class TextBox : TextControl
{
    public bool ReadOnly { get; set; }

    public string PlaceholderText { get; set; } = string.Empty;
}

public sealed class TextArea : TextControl
{
    public bool ReadOnly { get; set; }

    public bool Wrap { get; set; } = true;

    public Font? Font { get; set; }

    internal override string Describe() => "TextArea:" + Environment.NewLine + "    " + Text.TrimEnd().Replace("\n", "\n    ");
}

public sealed class Button : TextControl
{
    public event EventHandler<EventArgs>? Click;

    internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public sealed class CheckBox : TextControl
{
    private bool? _checked = false;

    public event EventHandler<EventArgs>? CheckedChanged;

    public bool? Checked
    {
        get => _checked;
        set
        {
            if (_checked != value)
            {
                _checked = value;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    internal override string Describe() => "CheckBox: " + Text + " = " + Checked;
}

public sealed class DropDown : Control
{
    private int _selectedIndex = -1;

    public event EventHandler<EventArgs>? SelectedIndexChanged;

    public List<string> Items { get; } = new();

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex != value)
            {
                _selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    internal override string Describe()
    {
        var items = Items.Select((item, index) => index == SelectedIndex ? "(" + index + ") *" + item + "*" : "(" + index + ") " + item);
        return "DropDown: " + string.Join(" | ", items);
    }
}

public sealed class StackLayout : Control
{
    public Orientation Orientation { get; set; }

    public int Spacing { get; set; }

    public HorizontalAlignment HorizontalContentAlignment { get; set; }

    public List<Control> Items { get; } = new();

    internal override IEnumerable<Control> Leaves() => Items.SelectMany(item => item.Leaves());
}

public sealed class DynamicLayout : Control
{
    private readonly List<Control> _children = new();

    public Size DefaultSpacing { get; set; }

    public Padding Padding { get; set; }

    public void AddRow(params Control?[] controls) => AddAll(controls);

    public void AddSeparateRow(params Control?[] controls) => AddAll(controls);

    /// <summary>
    /// The xscale and yscale arguments are ignored, and every add only appends to one flat list,
    /// where Eto lays controls out in rows and scales them.
    /// </summary>
    public void Add(Control? control, bool? xscale = null, bool? yscale = null) => AddAll([control]);

    internal override IEnumerable<Control> Leaves() => _children.SelectMany(child => child.Leaves());

    private void AddAll(IEnumerable<Control?> controls)
    {
        foreach (var control in controls)
        {
            if (control is not null)
            {
                _children.Add(control);
            }
        }
    }
}

public class Window : Control
{
    public string Title { get; set; } = string.Empty;

    public Padding Padding { get; set; }

    public Size ClientSize { get; set; }

    public Size MinimumSize { get; set; }

    public bool Resizable { get; set; }

    public Control? Content { get; set; }
}

public class Dialog : Window
{
    private bool _closed;

    /// <summary>
    /// This stub never clicks DefaultButton or AbortButton: an empty line leaves the dialog with no
    /// click, while Eto clicks DefaultButton on Enter and AbortButton on Escape.
    /// </summary>
    public Button? DefaultButton { get; set; }

    public Button? AbortButton { get; set; }

    public void ShowModal()
    {
        RunModal();
    }

    public void Close()
    {
        _closed = true;
    }

    // Lists the dialog and applies the lines read from Console.In; true when its code closed it.
    internal bool RunModal()
    {
        _closed = false;
        while (!_closed)
        {
            var controls = Content?.Leaves().ToList() ?? new List<Control>();
            Console.WriteLine("== " + Title + " ==");
            for (var index = 0; index < controls.Count; index++)
            {
                Console.WriteLine("[" + index + "] " + controls[index].Describe());
            }

            var line = Console.In.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            Apply(controls, line);
        }

        return true;
    }

    private static void Apply(List<Control> controls, string line)
    {
        var parts = line.Split('=', 2);
        if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) || index < 0 || index >= controls.Count)
        {
            Console.WriteLine("No control " + parts[0].Trim() + ".");
            return;
        }

        var value = parts.Length > 1 ? parts[1].Trim() : null;
        // Enabled, Visible and ReadOnly are not checked here, so input can click or edit controls
        // that Eto would not let a user reach.
        switch (controls[index])
        {
            case Button button when value is null:
                button.PerformClick();
                break;
            case TextBox or TextArea when value is not null:
                ((TextControl)controls[index]).Text = value;
                break;
            case CheckBox checkBox when bool.TryParse(value, out var isChecked):
                checkBox.Checked = isChecked;
                break;
            case DropDown dropDown when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var selected) && selected >= 0 && selected < dropDown.Items.Count:
                dropDown.SelectedIndex = selected;
                break;
            default:
                Console.WriteLine("Cannot apply \"" + line + "\" to " + controls[index].GetType().Name + ".");
                break;
        }
    }
}

public class Dialog<T> : Dialog
{
    private T? _result;

    public new T? ShowModal()
    {
        _result = default;
        return RunModal() ? _result : default;
    }

    public void Close(T result)
    {
        _result = result;
        Close();
    }
}

public static class MessageBox
{
    /// <summary>
    /// Prints one line and returns at once, where Eto shows a modal message box.
    /// </summary>
    public static void Show(Control parent, string text, string caption, MessageBoxType type)
    {
        Console.WriteLine("[" + type + "] " + caption + ": " + text);
    }
}

public sealed class Clipboard
{
    public static Clipboard Instance { get; } = new();

    /// <summary>
    /// The text is kept in memory only; Eto's clipboard reads and writes the system clipboard.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}
