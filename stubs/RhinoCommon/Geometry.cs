// Stand-in for Rhino.Geometry (RhinoCommon, the Rhino CAD host's API). Plain geometry: a Brep is a
// box, curves are polylines, meshes hold vertices, faces, vertex colours and user data.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    public static Point3d Origin => new(0, 0, 0);

    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
}

public struct Point3f
{
    public Point3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    public static Vector3d XAxis => new(1, 0, 0);

    public static Vector3d YAxis => new(0, 1, 0);

    public static Vector3d ZAxis => new(0, 0, 1);

    public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public double SquareLength => (X * X) + (Y * Y) + (Z * Z);

    public double Length => Math.Sqrt(SquareLength);

    public bool Unitize()
    {
        var length = Length;
        if (!RhinoMath.IsValidDouble(X) || !RhinoMath.IsValidDouble(Y) || !RhinoMath.IsValidDouble(Z) || length <= 1e-300)
        {
            return false;
        }

        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));

    public static double Multiply(Vector3d a, Vector3d b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

    public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);

    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
}

public struct Interval
{
    public Interval(double t0, double t1)
    {
        T0 = t0;
        T1 = t1;
    }

    public double T0 { get; }

    public double T1 { get; }

    public double Length => T1 - T0;
}

public struct Plane
{
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        var x = xDirection;
        var valid = x.Unitize();
        var y = yDirection + (x * -(yDirection * x));
        valid &= y.Unitize();
        XAxis = valid ? x : Vector3d.Unset;
        YAxis = valid ? y : Vector3d.Unset;
        ZAxis = valid ? Vector3d.CrossProduct(x, y) : Vector3d.Unset;
    }

    public static Plane Unset => new(Point3d.Unset, Vector3d.Unset, Vector3d.Unset);

    public Point3d Origin { get; }

    public Vector3d XAxis { get; }

    public Vector3d YAxis { get; }

    public Vector3d ZAxis { get; }

    public bool IsValid => Origin.IsValid && RhinoMath.IsValidDouble(XAxis.X) && RhinoMath.IsValidDouble(YAxis.X);

    public Point3d PointAt(double u, double v) => Origin + (XAxis * u) + (YAxis * v);

    public bool ClosestParameter(Point3d point, out double s, out double t)
    {
        var offset = point - Origin;
        s = offset * XAxis;
        t = offset * YAxis;
        return IsValid;
    }

    // Plane coordinates (x, y, height above the plane) of a world point.
    internal Point3d ToLocal(Point3d point)
    {
        var offset = point - Origin;
        return new Point3d(offset * XAxis, offset * YAxis, offset * ZAxis);
    }
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    public Point3d Min { get; set; }

    public Point3d Max { get; set; }

    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public Vector3d Diagonal => Max - Min;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid)
        {
            return;
        }

        if (!IsValid)
        {
            this = other;
            return;
        }

        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public Point3d[] GetCorners()
    {
        var corners = new Point3d[8];
        for (var index = 0; index < 8; index++)
        {
            corners[index] = new Point3d((index & 1) == 0 ? Min.X : Max.X, (index & 2) == 0 ? Min.Y : Max.Y, (index & 4) == 0 ? Min.Z : Max.Z);
        }

        return corners;
    }

    internal static BoundingBox Of(IEnumerable<Point3d> points)
    {
        var box = Empty;
        foreach (var point in points)
        {
            box.Union(new BoundingBox(point, point));
        }

        return box;
    }
}

public struct Rectangle3d
{
    public Rectangle3d(Plane plane, Interval x, Interval y)
    {
        Plane = new Plane(plane.PointAt(x.T0, y.T0), plane.XAxis, plane.YAxis);
        Width = x.Length;
        Height = y.Length;
    }

    public static Rectangle3d Unset => new(Plane.Unset, new Interval(0, 0), new Interval(0, 0));

    public Plane Plane { get; }

    public double Width { get; }

    public double Height { get; }

    public bool IsValid => Plane.IsValid && Width > 0 && Height > 0;

    public NurbsCurve ToNurbsCurve()
    {
        var plane = Plane;
        return new NurbsCurve([plane.PointAt(0, 0), plane.PointAt(Width, 0), plane.PointAt(Width, Height), plane.PointAt(0, Height), plane.PointAt(0, 0)]);
    }
}

public enum PointContainment
{
    Unset,
    Inside,
    Outside,
    Coincident
}

public abstract class GeometryBase : IDisposable
{
    public UserDataList UserData { get; } = new();

    public virtual bool IsValid => true;

    internal abstract ObjectType ObjectType { get; }

    internal abstract IEnumerable<Point3d> Points { get; }

    public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);

    // The box of the geometry in the plane's coordinates.
    public BoundingBox GetBoundingBox(Plane plane) => BoundingBox.Of(Points.Select(plane.ToLocal));

    /// <summary>
    /// Empty in this stub; RhinoCommon's Dispose releases the object's native memory.
    /// </summary>
    public void Dispose()
    {
    }
}

public class Curve : GeometryBase
{
    internal Curve(IEnumerable<Point3d> points)
    {
        Vertices = points.ToArray();
    }

    internal Point3d[] Vertices { get; }

    internal override ObjectType ObjectType => ObjectType.Curve;

    internal override IEnumerable<Point3d> Points => Vertices;

    public override bool IsValid => Vertices.Length >= 2 && GetLength() > 0;

    public bool IsClosed => Vertices.Length >= 4 && Vertices[0].DistanceToSquared(Vertices[^1]) <= 1e-18;

    public Point3d PointAtStart => Vertices[0];

    public double GetLength()
    {
        var length = 0.0;
        for (var i = 1; i < Vertices.Length; i++)
        {
            length += Math.Sqrt(Vertices[i].DistanceToSquared(Vertices[i - 1]));
        }

        return length;
    }

    // Point in polygon, in the plane's coordinates.
    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
        if (!IsClosed)
        {
            return PointContainment.Unset;
        }

        var p = plane.ToLocal(testPoint);
        var inside = false;
        for (var i = 1; i < Vertices.Length; i++)
        {
            var a = plane.ToLocal(Vertices[i - 1]);
            var b = plane.ToLocal(Vertices[i]);
            var abx = b.X - a.X;
            var aby = b.Y - a.Y;
            var lengthSquared = (abx * abx) + (aby * aby);
            var t = lengthSquared <= 0 ? 0 : Math.Clamp((((p.X - a.X) * abx) + ((p.Y - a.Y) * aby)) / lengthSquared, 0, 1);
            var dx = a.X + (t * abx) - p.X;
            var dy = a.Y + (t * aby) - p.Y;
            if ((dx * dx) + (dy * dy) <= tolerance * tolerance)
            {
                return PointContainment.Coincident;
            }

            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + ((p.Y - a.Y) * abx / aby))
            {
                inside = !inside;
            }
        }

        return inside ? PointContainment.Inside : PointContainment.Outside;
    }

    /// <summary>
    /// Both always return null in this stub, where RhinoCommon computes the difference regions and
    /// the joined curves.
    /// </summary>
    public static Curve[]? CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) => null;

    public static Curve[]? JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => null;
}

public sealed class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points)
        : base(points)
    {
    }
}

public sealed class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to)
        : base([from, to])
    {
    }
}

public sealed class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> points)
        : base(points)
    {
    }
}

public sealed class Polyline : List<Point3d>
{
    public Polyline(IEnumerable<Point3d> points)
        : base(points)
    {
    }
}

public sealed class Brep : GeometryBase
{
    private Brep(BoundingBox box)
    {
        Box = box;
    }

    internal BoundingBox Box { get; }

    internal override ObjectType ObjectType => ObjectType.Brep;

    internal override IEnumerable<Point3d> Points => Box.GetCorners();

    public static Brep? CreateFromBox(BoundingBox box) => box.IsValid ? new Brep(box) : null;

    /// <summary>
    /// Always null in this stub; RhinoCommon builds planar surfaces bounded by the closed planar
    /// loop.
    /// </summary>
    public static Brep[]? CreatePlanarBreps(Curve inputLoop, double tolerance) => null;
}

/// <summary>
/// Holds no settings here; RhinoCommon's FastRenderMesh carries density and tolerance values for
/// meshing.
/// </summary>
public sealed class MeshingParameters
{
    public static MeshingParameters FastRenderMesh { get; } = new();
}

public struct MeshFace
{
    public MeshFace(int a, int b, int c, int d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public int A { get; }

    public int B { get; }

    public int C { get; }

    public int D { get; }

    public bool IsQuad => C != D;
}

public sealed class MeshVertexList
{
    internal List<Point3f> Items { get; } = new();

    public int Count => Items.Count;

    public Point3f this[int index] => Items[index];

    public int Add(Point3f vertex)
    {
        Items.Add(vertex);
        return Items.Count - 1;
    }

    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

    public int Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
}

public sealed class MeshFaceList : IEnumerable<MeshFace>
{
    internal List<MeshFace> Items { get; } = new();

    public int Count => Items.Count;

    public MeshFace this[int index] => Items[index];

    public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

    public int AddFace(int a, int b, int c, int d)
    {
        Items.Add(new MeshFace(a, b, c, d));
        return Items.Count - 1;
    }

    public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MeshVertexColorList
{
    private readonly Mesh _mesh;

    internal MeshVertexColorList(Mesh mesh)
    {
        _mesh = mesh;
    }

    internal List<Color> Items { get; } = new();

    public int Count => Items.Count;

    public Color this[int index] => Items[index];

    public int Add(Color color)
    {
        Items.Add(color);
        return Items.Count - 1;
    }

    public void Clear() => Items.Clear();

    public bool CreateMonotoneMesh(Color color)
    {
        Items.Clear();
        Items.AddRange(Enumerable.Repeat(color, _mesh.Vertices.Count));
        return true;
    }
}

public sealed class MeshVertexNormalList
{
    /// <summary>
    /// Stores no normals and always reports success, where RhinoCommon computes a normal for each
    /// vertex.
    /// </summary>
    public bool ComputeNormals() => true;
}

public sealed class Mesh : GeometryBase
{
    public Mesh()
    {
        VertexColors = new MeshVertexColorList(this);
    }

    public MeshVertexList Vertices { get; } = new();

    public MeshFaceList Faces { get; } = new();

    public MeshVertexColorList VertexColors { get; }

    public MeshVertexNormalList Normals { get; } = new();

    internal override ObjectType ObjectType => ObjectType.Mesh;

    internal override IEnumerable<Point3d> Points => Vertices.Items.Select(vertex => (Point3d)vertex);

    public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(face => new[] { face.A, face.B, face.C, face.D }.All(index => index >= 0 && index < Vertices.Count));

    /// <summary>
    /// Compact and Weld change nothing and return true here; RhinoCommon removes unused vertices,
    /// and Weld merges vertices along edges within the angle tolerance.
    /// </summary>
    public bool Compact() => true;

    public bool Weld(double angleToleranceRadians) => true;

    public void Append(Mesh other)
    {
        var offset = Vertices.Count;
        Vertices.Items.AddRange(other.Vertices.Items);
        Faces.Items.AddRange(other.Faces.Items.Select(face => new MeshFace(face.A + offset, face.B + offset, face.C + offset, face.D + offset)));
        VertexColors.Items.AddRange(other.VertexColors.Items);
    }

    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Append(this);
        foreach (var data in UserData.Items)
        {
            copy.UserData.Add(data.Duplicate());
        }

        return copy;
    }

    // The box's six quads.
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        // meshingParameters is ignored: the result is always one mesh of the eight box corners,
        // numbered as in BoundingBox.GetCorners, and six quads, whereas RhinoCommon meshes each
        // Brep face according to the parameters.
        var mesh = new Mesh();
        foreach (var corner in brep.Box.GetCorners())
        {
            mesh.Vertices.Add(corner);
        }

        mesh.Faces.AddFace(0, 2, 3, 1);
        mesh.Faces.AddFace(4, 5, 7, 6);
        mesh.Faces.AddFace(0, 1, 5, 4);
        mesh.Faces.AddFace(2, 6, 7, 3);
        mesh.Faces.AddFace(0, 4, 6, 2);
        mesh.Faces.AddFace(1, 3, 7, 5);
        return [mesh];
    }

    // Outline of the vertices projected to the plane: their convex hull (exact for boxes).
    public Polyline[] GetOutlines(Plane plane)
    {
        // For a concave mesh this hull is larger than the outline RhinoCommon traces, which may
        // also come as several polylines.
        var points = Points.Select(plane.ToLocal).Select(p => (p.X, p.Y)).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (points.Count < 3)
        {
            return [];
        }

        var hull = new List<(double X, double Y)>();
        foreach (var pass in new[] { points, Enumerable.Reverse(points).ToList() })
        {
            var start = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 1e-12)
                {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(p);
            }

            hull.RemoveAt(hull.Count - 1);
        }

        if (hull.Count < 3)
        {
            return [];
        }

        hull.Add(hull[0]);
        return [new Polyline(hull.Select(p => plane.PointAt(p.X, p.Y)))];
    }

    private static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
    {
        return ((a.X - o.X) * (b.Y - o.Y)) - ((a.Y - o.Y) * (b.X - o.X));
    }
}

public sealed class TextEntity : GeometryBase
{
    private TextEntity(string text, Plane plane)
    {
        PlainText = text;
        Plane = plane;
    }

    public string PlainText { get; }

    public Plane Plane { get; }

    public Guid DimensionStyleId { get; set; }

    public TextHorizontalAlignment TextHorizontalAlignment { get; set; }

    public TextVerticalAlignment TextVerticalAlignment { get; set; }

    internal override ObjectType ObjectType => ObjectType.Annotation;

    internal override IEnumerable<Point3d> Points => [Plane.Origin];

    /// <summary>
    /// wrapped, rectWidth and rotationRadians are ignored and only the style's Id is kept;
    /// RhinoCommon applies them to the text's layout.
    /// </summary>
    public static TextEntity? Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
        return new TextEntity(text, plane) { DimensionStyleId = style.Id };
    }

    /// <summary>
    /// Empty in this stub; RhinoCommon clears the entity's overrides of its dimension style.
    /// </summary>
    public void ClearPropertyOverrides()
    {
    }
}
