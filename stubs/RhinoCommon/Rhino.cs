// Stand-in for the Rhino namespace, Rhino.Commands, Rhino.PlugIns, Rhino.Display and Rhino.UI
// (RhinoCommon, the Rhino CAD host's API). No renderer: conduits, redraws and progress meters do
// nothing visible. Commands register themselves; RunScript runs one on the active document.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler? EscapeKeyPressed;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Does nothing in this stub, unlike Rhino, where Wait lets pending window messages run.
        /// </summary>
        public static void Wait()
        {
        }

        // Runs the registered command with that English name on the active document.
        public static bool RunScript(string script, bool echo)
        {
            var command = Command.Find(script.Trim());
            var doc = RhinoDoc.ActiveDoc;
            if (command is null || doc is null)
            {
                return false;
            }

            if (echo)
            {
                Console.WriteLine("Command: " + command.EnglishName);
            }

            command.Run(doc);
            return true;
        }
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);
    }

    public sealed class RhinoDoc
    {
        private RhinoDoc()
        {
        }

        public static RhinoDoc? ActiveDoc { get; private set; }

        /// <summary>
        /// Fixed in this stub, unlike Rhino, which reads the tolerance from the document's
        /// settings.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;

        public ObjectTable Objects { get; } = new();

        public ViewTable Views { get; } = new();

        public DimStyleTable DimStyles { get; } = new();

        /// <summary>
        /// The template path is ignored here, unlike Rhino, which builds the new document from that
        /// template.
        /// </summary>
        public static RhinoDoc CreateHeadless(string? file3dmTemplatePath)
        {
            ActiveDoc = new RhinoDoc();
            return ActiveDoc;
        }
    }

    public sealed class ViewTable
    {
        public void Redraw()
        {
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        private static readonly List<Command> Registered = new();

        protected Command()
        {
            Registered.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static Command? Find(string englishName) => Registered.FindLast(command => string.Equals(command.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Scripted);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

namespace Rhino.Display
{
    public struct Color4f
    {
        public Color4f(float red, float green, float blue, float alpha)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public float R { get; }

        public float G { get; }

        public float B { get; }

        public float A { get; }

        public System.Drawing.Color AsSystemColor()
        {
            static int Channel(float value) => (int)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
            return System.Drawing.Color.FromArgb(Channel(A), Channel(R), Channel(G), Channel(B));
        }
    }

    public sealed class DisplayPipeline
    {
        public void DrawCurve(Curve curve, System.Drawing.Color color, int thickness)
        {
        }
    }

    public sealed class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; } = new();
    }

    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }
    }
}

namespace Rhino.UI
{
    using System.Globalization;
    using Eto.Forms;

    public static class StatusBar
    {
        /// <summary>
        /// Shows nothing and returns 1 whatever the arguments.
        /// </summary>
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;

        public static int UpdateProgressMeter(int position, bool absolute) => 1;

        public static void HideProgressMeter()
        {
        }
    }

    public static class Localization
    {
        public static int CurrentLanguageId => CultureInfo.CurrentUICulture.LCID;
    }

    public static class RhinoEtoApp
    {
        // No main window: dialogs use ShowModal().
        public static Window? MainWindowForDocument(RhinoDoc doc) => null;
    }

    public static class EtoExtensions
    {
        /// <summary>
        /// Ignores doc and owner and blocks with ShowModal, unlike Rhino, whose semi-modal dialogs
        /// leave the document's views usable.
        /// </summary>
        public static void ShowSemiModal(this Dialog dialog, RhinoDoc doc, Window owner) => dialog.ShowModal();

        public static T? ShowSemiModal<T>(this Dialog<T> dialog, RhinoDoc doc, Window owner) => dialog.ShowModal();
    }
}
