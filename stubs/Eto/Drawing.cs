// Stand-in for Eto.Drawing (Eto, Rhino's UI toolkit): plain value types that keep what they are given.
namespace Eto.Drawing;

public readonly record struct Size(int Width, int Height);

public readonly struct Padding
{
    public Padding(int all)
    {
        All = all;
    }

    public int All { get; }
}

public readonly record struct Color(float R, float G, float B, float A = 1f);

public static class SystemColors
{
    /// <summary>
    /// A fixed light grey here; Eto takes the control colour from the platform's theme.
    /// </summary>
    public static Color Control { get; } = new(0.94f, 0.94f, 0.94f);
}

public sealed class FontFamily
{
    public FontFamily(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public static class FontFamilies
{
    public static FontFamily Monospace { get; } = new("monospace");
}

public sealed class Font
{
    public Font(FontFamily family, float size)
    {
        Family = family;
        Size = size;
    }

    public FontFamily Family { get; }

    public float Size { get; }
}
