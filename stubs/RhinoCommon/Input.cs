// Stand-in for Rhino.Input and Rhino.Input.Custom (RhinoCommon, the Rhino CAD host's API). Every
// Get()/GetMultiple() prints its prompt and reads ONE line from Console.In: end of input or "Esc"
// cancels, an empty line takes the default, text that does not fit is reported and read again.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Nothing,
        Option,
        Number,
        String,
        Point,
        Object
    }
}

namespace Rhino.Input.Custom
{
    public sealed class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }

        internal double LowerLimit { get; }

        internal double UpperLimit { get; }
    }

    public abstract class GetBaseClass
    {
        private string _prompt = string.Empty;
        private Result _commandResult = Result.Cancel;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public Result CommandResult() => _commandResult;

        // Prints the prompt and reads one trimmed line; null for end of input or Esc.
        internal string? ReadAnswer(string extra)
        {
            Console.Write(_prompt + extra + ": ");
            var line = Console.In.ReadLine();
            Console.WriteLine(line ?? string.Empty);
            if (line is null || line.Trim().Equals("Esc", StringComparison.OrdinalIgnoreCase))
            {
                _commandResult = Result.Cancel;
                return null;
            }

            _commandResult = Result.Success;
            return line.Trim();
        }

        // Reads lines until one is empty (the default stays) or accepted; false when the input ends.
        internal bool ReadUntil(string extra, Func<string, bool> accept)
        {
            while (true)
            {
                var line = ReadAnswer(extra);
                if (line is null)
                {
                    return false;
                }

                if (line.Length == 0 || accept(line))
                {
                    return true;
                }

                Console.WriteLine("Invalid input: " + line);
            }
        }

        internal void Fail(Result result) => _commandResult = result;

        internal static bool TryParse(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public sealed class GetOption : GetBaseClass
    {
        private readonly List<(string Name, string Label, OptionDouble? Number)> _options = new();
        private int _optionIndex;

        public int AddOption(string englishOption) => AddOption(englishOption, null);

        public int AddOption(string englishName, string? englishValue)
        {
            _options.Add((englishName, englishValue is null ? englishName : englishName + "=" + englishValue, null));
            return _options.Count;
        }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            _options.Add((englishName, englishName, numberValue));
            return _options.Count;
        }

        /// <summary>
        /// Ignored here: Get returns GetResult.Nothing on an empty line whether or not this was
        /// called, while RhinoCommon returns Nothing only after AcceptNothing(true).
        /// </summary>
        public void AcceptNothing(bool enable)
        {
        }

        public int OptionIndex() => _optionIndex;

        public GetResult Get()
        {
            while (true)
            {
                var labels = _options.Select(option => option.Number is null ? option.Label : option.Label + "=" + option.Number.CurrentValue.ToString(CultureInfo.InvariantCulture));
                var line = ReadAnswer(" ( " + string.Join("  ", labels) + " ) <Enter for default>");
                _optionIndex = 0;
                if (line is null)
                {
                    return GetResult.Cancel;
                }

                if (line.Length == 0)
                {
                    return GetResult.Nothing;
                }

                var parts = line.Split('=', 2);
                var index = _options.FindIndex(option => Normalize(option.Name) == Normalize(parts[0]));
                if (index < 0)
                {
                    Console.WriteLine("Unknown option: " + line);
                    continue;
                }

                var number = _options[index].Number;
                if (parts.Length == 2 && number is not null)
                {
                    if (!TryParse(parts[1].Trim(), out var value))
                    {
                        Console.WriteLine("Invalid number: " + parts[1].Trim());
                        continue;
                    }

                    number.CurrentValue = Math.Clamp(value, number.LowerLimit, number.UpperLimit);
                }

                _optionIndex = index + 1;
                return GetResult.Option;
            }
        }

        private static string Normalize(string name) => name.Replace(" ", string.Empty).ToLowerInvariant();
    }

    public sealed class GetNumber : GetBaseClass
    {
        private double _number;
        private double? _lowerLimit;
        private bool _strictlyGreater;

        public void SetDefaultNumber(double defaultNumber) => _number = defaultNumber;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            _lowerLimit = lowerLimit;
            _strictlyGreater = strictlyGreaterThan;
        }

        public double Number() => _number;

        public GetResult Get()
        {
            return ReadUntil(" <" + _number.ToString(CultureInfo.InvariantCulture) + ">", line =>
            {
                if (!TryParse(line, out var value) || (_lowerLimit is { } limit && (_strictlyGreater ? value <= limit : value < limit)))
                {
                    return false;
                }

                _number = value;
                return true;
            }) ? GetResult.Number : GetResult.Cancel;
        }
    }

    public sealed class GetInteger : GetBaseClass
    {
        private int _number;
        private int? _lowerLimit;
        private bool _strictlyGreater;

        public void SetDefaultInteger(int defaultValue) => _number = defaultValue;

        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan)
        {
            _lowerLimit = lowerLimit;
            _strictlyGreater = strictlyGreaterThan;
        }

        public int Number() => _number;

        public GetResult Get()
        {
            return ReadUntil(" <" + _number.ToString(CultureInfo.InvariantCulture) + ">", line =>
            {
                if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || (_lowerLimit is { } limit && (_strictlyGreater ? value <= limit : value < limit)))
                {
                    return false;
                }

                _number = value;
                return true;
            }) ? GetResult.Number : GetResult.Cancel;
        }
    }

    public sealed class GetString : GetBaseClass
    {
        private string _string = string.Empty;

        public void SetDefaultString(string defaultValue) => _string = defaultValue;

        public string StringResult() => _string;

        public GetResult Get()
        {
            var line = ReadAnswer(" <" + _string + ">");
            if (line is null)
            {
                return GetResult.Cancel;
            }

            if (line.Length > 0)
            {
                _string = line;
            }

            return GetResult.String;
        }
    }

    public sealed class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;

        /// <summary>
        /// SetBasePoint and DrawLineFromPoint do nothing here; RhinoCommon uses them for the
        /// distance readout and a rubber-band line while picking.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar)
        {
        }

        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar)
        {
        }

        public Point3d Point() => _point;

        /// <summary>
        /// Points come only as typed x,y,z; RhinoCommon also takes clicks in a viewport and
        /// relative input.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                var line = ReadAnswer(" <x,y,z>");
                if (line is null)
                {
                    return GetResult.Cancel;
                }

                var parts = line.Split(',');
                if (parts.Length == 3 && TryParse(parts[0], out var x) && TryParse(parts[1], out var y) && TryParse(parts[2], out var z))
                {
                    _point = new Point3d(x, y, z);
                    return GetResult.Point;
                }

                Console.WriteLine("Invalid point: " + line);
            }
        }
    }

    public sealed class GetObject : GetBaseClass
    {
        private List<ObjRef> _selected = new();

        public ObjectType GeometryFilter { get; set; }

        public int ObjectCount => _selected.Count;

        public ObjRef Object(int index) => _selected[index];

        // An empty line selects every document object that passes GeometryFilter.
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            // maximumNumber is ignored and typed text picks nothing, where RhinoCommon lets the
            // user pick objects one by one up to maximumNumber.
            while (true)
            {
                var line = ReadAnswer(" <Enter for all>");
                if (line is null)
                {
                    return GetResult.Cancel;
                }

                if (line.Length > 0)
                {
                    Console.WriteLine("Press Enter to select every matching object.");
                    continue;
                }

                _selected = RhinoDoc.ActiveDoc?.Objects.GetObjectList(GeometryFilter).Select(found => new ObjRef(found)).ToList() ?? new List<ObjRef>();
                if (_selected.Count < minimumNumber)
                {
                    Fail(Result.Nothing);
                    return GetResult.Nothing;
                }

                return GetResult.Object;
            }
        }
    }
}
