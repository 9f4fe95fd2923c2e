// Stand-in for Rhino.Geometry.Intersect (RhinoCommon, the Rhino CAD host's API).
namespace Rhino.Geometry.Intersect;

public sealed class CurveIntersections
{
    /// <summary>
    /// Always zero in this stub, whereas RhinoCommon's CurveIntersections holds the intersection
    /// events that were found.
    /// </summary>
    public int Count => 0;
}

public static class Intersection
{
    // Plain: no curve-curve intersections are reported.
    public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) => new();

    // The polygon where the plane cuts the box.
    public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
    {
        intersectionPoints = [];
        // Only the corners of brep.Box are cut here, unlike RhinoCommon, which intersects the
        // brep's own faces, and intersectionPoints stays empty.
        var corners = brep.Box.GetCorners();
        var heights = corners.Select(corner => plane.ToLocal(corner).Z).ToArray();
        var cut = new List<Point3d>();
        for (var a = 0; a < 8; a++)
        {
            for (var bit = 1; bit < 8; bit <<= 1)
            {
                var b = a | bit;
                if (b == a)
                {
                    continue;
                }

                if (Math.Abs(heights[a]) <= tolerance)
                {
                    AddDistinct(cut, plane.ToLocal(corners[a]), tolerance);
                }
                else if (Math.Sign(heights[a]) * Math.Sign(heights[b]) < 0)
                {
                    var t = heights[a] / (heights[a] - heights[b]);
                    AddDistinct(cut, plane.ToLocal(corners[a] + ((corners[b] - corners[a]) * t)), tolerance);
                }
            }

            if (Math.Abs(heights[a]) <= tolerance)
            {
                AddDistinct(cut, plane.ToLocal(corners[a]), tolerance);
            }
        }

        if (cut.Count < 3)
        {
            intersectionCurves = [];
            return true;
        }

        var cx = cut.Average(p => p.X);
        var cy = cut.Average(p => p.Y);
        var ordered = cut.OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx)).Select(p => plane.PointAt(p.X, p.Y)).ToList();
        ordered.Add(ordered[0]);
        intersectionCurves = [new PolylineCurve(ordered)];
        return true;
    }

    private static void AddDistinct(List<Point3d> points, Point3d point, double tolerance)
    {
        if (points.All(existing => existing.DistanceToSquared(new Point3d(point.X, point.Y, 0)) > tolerance * tolerance))
        {
            points.Add(new Point3d(point.X, point.Y, 0));
        }
    }
}
