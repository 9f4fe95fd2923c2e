// Stand-in for Rhino.DocObjects, Rhino.DocObjects.Custom and Rhino.FileIO (RhinoCommon, the Rhino
// CAD host's API): objects, attributes and tables kept in memory.
using System.Drawing;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 4,
        Brep = 16,
        Mesh = 32,
        Annotation = 512
    }

    public enum ObjectColorSource
    {
        ColorFromObject
    }

    public enum TextHorizontalAlignment
    {
        Left,
        Center
    }

    public enum TextVerticalAlignment
    {
        Middle,
        Bottom
    }

    public sealed class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new();

        public string? Name { get; set; }

        public Color ObjectColor { get; set; }

        public ObjectColorSource ColorSource { get; set; }

        /// <summary>
        /// This always stores the value and returns true, so a null value is kept under its key;
        /// RhinoCommon instead removes the key when the value is null.
        /// </summary>
        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : string.Empty;

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { Name = Name, ObjectColor = ObjectColor, ColorSource = ColorSource };
            foreach (var pair in _userStrings)
            {
                copy._userStrings[pair.Key] = pair.Value;
            }

            return copy;
        }
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public GeometryBase Geometry { get; internal set; }

        public ObjectAttributes Attributes { get; internal set; }

        public ObjectType ObjectType => Geometry.ObjectType;
    }

    public sealed class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject)
        {
            _object = rhinoObject;
        }

        public Brep? Brep() => _object.Geometry as Brep;
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new();

        public Guid AddBrep(Brep brep) => Add(brep, null);

        public Guid AddCurve(Curve curve, ObjectAttributes? attributes) => Add(curve, attributes);

        public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes) => Add(mesh, attributes);

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes? attributes) => Add(new LineCurve(from, to), attributes);

        public Guid AddText(TextEntity text, ObjectAttributes? attributes) => Add(text, attributes);

        public RhinoObject? FindId(Guid id) => _objects.Find(candidate => candidate.Id == id);

        public bool Replace(Guid objectId, Mesh mesh)
        {
            var target = FindId(objectId);
            if (target is null)
            {
                return false;
            }

            target.Geometry = mesh;
            return true;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            var target = FindId(obj.Id);
            if (target is null)
            {
                return false;
            }

            target.Attributes = newAttributes.Duplicate();
            return true;
        }

        public bool Delete(RhinoObject obj, bool quiet) => _objects.RemoveAll(candidate => candidate.Id == obj.Id) > 0;

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => _objects.Where(candidate => (candidate.ObjectType & typeFilter) != 0).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            var added = new RhinoObject(geometry, attributes?.Duplicate() ?? new ObjectAttributes());
            _objects.Add(added);
            return added.Id;
        }
    }

    public sealed class DimensionStyle
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();

        public string Name { get; set; } = "Default";

        public double DimensionScale { get; set; } = 1.0;

        public double TextHeight { get; set; } = 1.0;

        public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();
    }

    public sealed class DimStyleTable
    {
        private readonly List<DimensionStyle> _styles = [new DimensionStyle()];

        public DimensionStyle Current => _styles[0];

        public DimensionStyle? FindName(string name) => _styles.Find(style => style.Name == name);

        public DimensionStyle? FindId(Guid id) => _styles.Find(style => style.Id == id);

        public int Add(DimensionStyle dimstyle, bool reference)
        {
            dimstyle.Id = Guid.NewGuid();
            _styles.Add(dimstyle);
            return _styles.Count - 1;
        }

        public bool Modify(DimensionStyle newSettings, Guid dimstyleId, bool quiet)
        {
            var index = _styles.FindIndex(style => style.Id == dimstyleId);
            if (index < 0)
            {
                return false;
            }

            newSettings.Id = dimstyleId;
            _styles[index] = newSettings;
            return true;
        }
    }
}

namespace Rhino.DocObjects.Custom
{
    public abstract class UserData
    {
        public virtual string Description => GetType().Name;

        public virtual bool ShouldWrite => false;

        protected virtual void OnDuplicate(UserData source)
        {
        }

        protected virtual bool Read(BinaryArchiveReader archive) => true;

        protected virtual bool Write(BinaryArchiveWriter archive) => true;

        internal UserData Duplicate()
        {
            var copy = (UserData)Activator.CreateInstance(GetType())!;
            copy.OnDuplicate(this);
            return copy;
        }
    }

    public sealed class UserDataList
    {
        internal List<UserData> Items { get; } = new();

        public bool Add(UserData userdata)
        {
            if (Items.Exists(existing => existing.GetType() == userdata.GetType()))
            {
                return false;
            }

            Items.Add(userdata);
            return true;
        }

        public UserData? Find(Type userdataType) => Items.Find(userdataType.IsInstanceOfType);
    }
}

namespace Rhino.FileIO
{
    /// <summary>
    /// The reader hands back, in write order, the boxed values that a BinaryArchiveWriter kept in
    /// memory, and a read of the wrong kind fails on its cast. RhinoCommon's archives read and
    /// write bytes in a file stream.
    /// </summary>
    public sealed class BinaryArchiveReader
    {
        private readonly Queue<object> _values;

        internal BinaryArchiveReader(BinaryArchiveWriter written)
        {
            _values = new Queue<object>(written.Values);
        }

        public int ReadInt() => (int)_values.Dequeue();

        public double[] ReadDoubleArray() => (double[])_values.Dequeue();
    }

    public sealed class BinaryArchiveWriter
    {
        internal List<object> Values { get; } = new();

        public void WriteInt(int value) => Values.Add(value);

        public void WriteDoubleArray(IEnumerable<double> value) => Values.Add(value.ToArray());
    }
}
