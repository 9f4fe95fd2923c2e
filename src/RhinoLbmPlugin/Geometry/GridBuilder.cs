using LbmCore.Model;
using Rhino;
using Rhino.Geometry;

namespace RhinoLbmPlugin.Geometry;

// Rasterizes obstacle curves onto a simulation grid in the plane's coordinates.
public static class GridBuilder
{
    public static SimulationGrid Build(Rectangle3d domain, double cellSize, IReadOnlyList<Curve> obstacles, RhinoDoc doc)
    {
        var nx = Math.Max(1, (int)Math.Round(domain.Width / cellSize));
        var ny = Math.Max(1, (int)Math.Round(domain.Height / cellSize));
        return Build(domain.Plane, 0.0, 0.0, domain.Width, domain.Height, nx, ny, obstacles, doc);
    }

    public static SimulationGrid Build(
        Plane plane,
        double minX,
        double minY,
        double maxX,
        double maxY,
        int nx,
        int ny,
        IReadOnlyList<Curve> obstacles,
        RhinoDoc doc)
    {
        var grid = new SimulationGrid(nx, ny, minX, minY, maxX, maxY);
        var divisions = grid.SolidMaskDivisions;
        var boxes = obstacles.Select(curve => curve.GetBoundingBox(plane)).ToArray();
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                var mask = 0;
                var inside = 0;
                for (var bit = 0; bit < divisions * divisions; bit++)
                {
                    var x = minX + ((i + (((bit % divisions) + 0.5) / divisions)) * grid.Dx);
                    var y = minY + ((j + (((bit / divisions) + 0.5) / divisions)) * grid.Dy);
                    if (IsInside(plane, obstacles, boxes, x, y, doc.ModelAbsoluteTolerance))
                    {
                        mask |= 1 << bit;
                        inside++;
                    }
                }

                grid.SolidMask[i, j] = mask;
                grid.SolidFraction[i, j] = inside / (double)(divisions * divisions);
                grid.IsSolid[i, j] = grid.SolidFraction[i, j] >= 0.5;
            }
        }

        return grid;
    }

    private static bool IsInside(Plane plane, IReadOnlyList<Curve> obstacles, BoundingBox[] boxes, double x, double y, double tolerance)
    {
        for (var k = 0; k < obstacles.Count; k++)
        {
            if (x < boxes[k].Min.X || x > boxes[k].Max.X || y < boxes[k].Min.Y || y > boxes[k].Max.Y)
            {
                continue;
            }

            if (obstacles[k].Contains(plane.PointAt(x, y), plane, tolerance) == PointContainment.Inside)
            {
                return true;
            }
        }

        return false;
    }
}
