/*
 * Tests the geometry steps that feed the solver, on one shared headless document. These are the
 * plan footprint and the vertical section of a box, the way GridBuilder marks cells against a
 * closed outline, and how AdaptiveGridPlanner turns obstacle outlines into refinement blocks. The
 * class belongs to the Console collection, which runs its tests one at a time.
 */
using Rhino;
using Rhino.Geometry;
using RhinoLbmPlugin.Geometry;

namespace FastWind.Tests;

[Collection("Console")]
public class GeometryTests
{
    private static readonly RhinoDoc Doc = RhinoDoc.CreateHeadless(null);

    private static Brep Box(double x0, double y0, double x1, double y1) => Brep.CreateFromBox(new BoundingBox(new Point3d(x0, y0, 0), new Point3d(x1, y1, 12)))!;

    private static Curve Square(double x0, double y0, double x1, double y1) => new PolylineCurve([new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0), new Point3d(x0, y0, 0)]);

    [Fact]
    public void ProjectionOfABoxIsItsFootprintInThePlane()
    {
        var plane = new Plane(new Point3d(-5, -5, 0), Vector3d.XAxis, Vector3d.YAxis);

        var curves = BrepProjector.ProjectToClosedCurves([Box(1, 2, 4, 6)], plane, Doc, out var warnings);

        var curve = Assert.Single(curves);
        Assert.Empty(warnings);
        Assert.True(curve.IsClosed);
        var box = curve.GetBoundingBox(plane);
        // The plane's origin is at (-5, -5), so the box's x 1..4 and y 2..6 become 6..9 and 7..11
        // in plane coordinates. The perimeter is 2 * (3 + 4) = 14.
        Assert.Equal((6.0, 7.0, 9.0, 11.0, 0.0), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y, box.Max.Z));
        Assert.Equal(14.0, curve.GetLength(), 9);
    }

    [Fact]
    public void SectionOfABoxIsItsRectangleAndAMissIsAWarning()
    {
        var plane = new Plane(new Point3d(0, 3, 0), Vector3d.XAxis, Vector3d.ZAxis);

        var curves = BrepProjector.SectionToClosedCurves([Box(1, 2, 4, 6), Box(20, 20, 22, 22)], plane, Doc, out var warnings);

        var curve = Assert.Single(curves);
        // The plane y = 3 cuts the first box, whose y runs 2..6, but misses the box at 20..22, and
        // that miss gives the one warning.
        Assert.Single(warnings);
        var box = curve.GetBoundingBox(plane);
        // The cut spans x 1..4 and, because the plane's Y axis is world Z, heights 0..12. The
        // perimeter is 2 * (3 + 12) = 30.
        Assert.Equal((1.0, 0.0, 4.0, 12.0), (box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        Assert.Equal(30.0, curve.GetLength(), 9);
    }

    [Fact]
    public void GridMarksSolidPartialAndFluidCells()
    {
        var plane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        var domain = new Rectangle3d(plane, new Interval(0, 10), new Interval(0, 5));

        var grid = GridBuilder.Build(domain, 1.0, [Square(2, 1, 4.5, 3)], Doc);

        Assert.Equal((10, 5), (grid.Nx, grid.Ny));
        Assert.True(grid.IsSolid[2, 1] && grid.IsSolid[3, 2]);
        // With 1-unit cells and the square covering x 2..4.5, cell 3 (x 3..4) is fully covered,
        // while cell 4 (x 4..5) is covered only from 4 to 4.5.
        Assert.Equal(1.0, grid.SolidFraction[3, 1]);
        Assert.Equal(0.5, grid.SolidFraction[4, 1]);
        Assert.True(grid.IsSolid[4, 1]);
        // The half-covered cell still counts as solid. Its 16-bit mask has 8 bits set, which
        // matches the 0.5 fraction.
        Assert.Equal(0b0011_0011_0011_0011, grid.SolidMask[4, 1]);
        Assert.False(grid.IsSolid[6, 1] || grid.IsSolid[2, 4]);
        Assert.Equal(0.0, grid.SolidFraction[1, 1]);
    }

    [Fact]
    public void PlannerGrowsSnapsAndMergesObstacleBoxes()
    {
        var plane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        var grid = GridBuilder.Build(new Rectangle3d(plane, new Interval(0, 40), new Interval(0, 20)), 1.0, [], Doc);

        var single = AdaptiveGridPlanner.Create(plane, grid, [Square(10.2, 8.5, 13.7, 11.5)], 1, 2, 1.5);
        var merged = AdaptiveGridPlanner.Create(plane, grid, [Square(10, 8, 13, 11), Square(13.5, 9, 16, 12)], 1, 2, 1.0);
        var none = AdaptiveGridPlanner.Create(plane, grid, [], 1, 2, 1.0);

        var block = Assert.Single(single.Blocks);
        // The expected values fit growing the square by 1.5 and snapping outward to whole cells.
        // In x, 10.2 - 1.5 = 8.7 snaps down to 8 and 13.7 + 1.5 = 15.2 snaps up to 16, so the last
        // cell is 15. In y, 8.5 - 1.5 = 7 and 11.5 + 1.5 = 13, so the last cell is 12.
        Assert.Equal((8, 7, 15, 12), (block.ParentMinI, block.ParentMinJ, block.ParentMaxI, block.ParentMaxJ));
        Assert.Equal((8.0, 7.0, 16.0, 13.0), (block.MinX, block.MinY, block.MaxX, block.MaxY));
        Assert.Equal(2, block.RefinementRatio);
        var joined = Assert.Single(merged.Blocks);
        // With a margin of 1, the squares grow to 9..14 x 7..12 and 12.5..17 x 8..13. These
        // overlap, so they join into one block of 9..17 x 7..13, whose last cells are 16 and 12.
        Assert.Equal((9, 7, 16, 12), (joined.ParentMinI, joined.ParentMinJ, joined.ParentMaxI, joined.ParentMaxJ));
        Assert.Empty(none.Blocks);
    }
}
