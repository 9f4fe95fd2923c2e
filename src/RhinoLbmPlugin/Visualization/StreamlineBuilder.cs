/*
 * Traces streamlines through a 2D velocity field and adds them to the document as polyline curves.
 * Build samples one grid. BuildComposite samples the refinement block that covers a point and
 * falls back to the background grid. Seeds are cell centers of column 0, taken every spacing rows
 * and skipping solid cells. Each trace steps along the unit velocity direction by 0.35 of the
 * smallest cell size. It stops on leaving the grid, reaching a solid cell, meeting non-finite
 * data, slowing below the speed floor, or running out of steps. Grid x,y are mapped through
 * plane.PointAt, and the count of curves the document accepted is returned.
 */
using LbmCore.Model;
using LbmCore.Solver;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RhinoLbmPlugin.Visualization
{
    public static class StreamlineBuilder
    {
        /// <summary>
        /// The step length comes from the smallest cell size over the background and every block,
        /// so traces resolve the finest block. The speed floor and the stored speed range come from
        /// the background result only.
        /// </summary>
        public static int BuildComposite(
            RhinoDoc doc,
            CompositeGrid compositeGrid,
            LbmResult backgroundResult,
            IReadOnlyList<LbmResult> refinementResults,
            Plane plane,
            double speedToDisplayScale,
            int seedSpacingCells,
            int maxSteps)
        {
            // Spacing is at least one row and the step budget at least 8.
            int spacing = Math.Max(1, seedSpacingCells);
            int steps = Math.Max(8, maxSteps);
            double dx = Math.Min(compositeGrid.BackgroundGrid.Dx, compositeGrid.BackgroundGrid.Dy);

            for (int blockIndex = 0; blockIndex < compositeGrid.RefinementBlocks.Count; blockIndex++)
            {
                dx = Math.Min(dx, Math.Min(compositeGrid.RefinementBlocks[blockIndex].Grid.Dx, compositeGrid.RefinementBlocks[blockIndex].Grid.Dy));
            }

            // A non-finite or near-zero cell size returns 0 before any tracing.
            if (!RuntimeCompat.IsFinite(dx) || dx <= 2.3283064365386963e-10)
            {
                return 0;
            }

            double stepLength = dx * 0.35;
            // A trace stops below 1% of the maximum speed, with an absolute floor of 1e-6; for
            // example a maximum of 5 gives 0.05.
            double minSpeed = Math.Max(backgroundResult.MaxSpeed * 0.01, 1e-6);
            int added = 0;

            SimulationGrid background = compositeGrid.BackgroundGrid;
            // Seeds come only from the left column i = 0, one every spacing rows.
            for (int j = 0; j < background.Ny; j += spacing)
            {
                if (IsSolid(background, 0, j))
                {
                    continue;
                }

                var point = background.CellCenter(0, j);
                var line = TraceComposite(compositeGrid, backgroundResult, refinementResults, plane, point.x, point.y, stepLength, steps, minSpeed);
                if (line is null || line.Count < 2)
                {
                    continue;
                }

                var curve = new PolylineCurve(line);
                if (!curve.IsValid)
                {
                    curve.Dispose();
                    continue;
                }

                var attrs = new ObjectAttributes
                {
                    Name = "FastWind_Streamline",
                    ObjectColor = Color.FromArgb(35, 93, 170),
                    ColorSource = ObjectColorSource.ColorFromObject,
                };

                attrs.SetUserString("FastWindObjectType", "Streamline");
                attrs.SetUserString("StreamlineSeedSpacing", spacing.ToString());
                attrs.SetUserString("StreamlineMaxSteps", steps.ToString());
                attrs.SetUserString("SpeedUnit", "m/s");
                // SpeedMin is clamped at zero and SpeedMax is at least MinSpeed. Both are
                // multiplied by speedToDisplayScale and written in round-trip "G17" format.
                attrs.SetUserString("SpeedMin", (Math.Max(0.0, backgroundResult.MinSpeed) * speedToDisplayScale).ToString("G17"));
                attrs.SetUserString("SpeedMax", (Math.Max(backgroundResult.MinSpeed, backgroundResult.MaxSpeed) * speedToDisplayScale).ToString("G17"));

                var objectId = doc.Objects.AddCurve(curve, attrs);
                curve.Dispose();

                // Only curves the document actually added, with a non-empty ID, are counted.
                if (objectId != Guid.Empty)
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Single-grid version of BuildComposite, with the same seeding, step length, speed floor
        /// and tagging.
        /// </summary>
        public static int Build(
            RhinoDoc doc,
            SimulationGrid grid,
            Plane plane,
            LbmResult result,
            double speedToDisplayScale,
            int seedSpacingCells,
            int maxSteps)
        {
            int spacing = Math.Max(1, seedSpacingCells);
            int steps = Math.Max(8, maxSteps);
            double dx = Math.Min(grid.Dx, grid.Dy);

            if (!RuntimeCompat.IsFinite(dx) || dx <= 2.3283064365386963e-10)
            {
                return 0;
            }

            double stepLength = dx * 0.35;
            double minSpeed = Math.Max(result.MaxSpeed * 0.01, 1e-6);
            int added = 0;

            for (int j = 0; j < grid.Ny; j += spacing)
            {
                if (IsSolid(grid, 0, j))
                {
                    continue;
                }

                var point = grid.CellCenter(0, j);
                var line = Trace(grid, plane, result, point.x, point.y, stepLength, steps, minSpeed);
                if (line is null || line.Count < 2)
                {
                    continue;
                }

                var curve = new PolylineCurve(line);
                if (!curve.IsValid)
                {
                    curve.Dispose();
                    continue;
                }

                var attrs = new Rhino.DocObjects.ObjectAttributes
                {
                    Name = "FastWind_Streamline",
                    ObjectColor = System.Drawing.Color.FromArgb(35, 93, 170),
                    ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                };

                attrs.SetUserString("FastWindObjectType", "Streamline");
                attrs.SetUserString("StreamlineSeedSpacing", spacing.ToString());
                attrs.SetUserString("StreamlineMaxSteps", steps.ToString());
                attrs.SetUserString("SpeedUnit", "m/s");
                attrs.SetUserString("SpeedMin", (Math.Max(0.0, result.MinSpeed) * speedToDisplayScale).ToString("G17"));
                attrs.SetUserString("SpeedMax", (Math.Max(result.MinSpeed, result.MaxSpeed) * speedToDisplayScale).ToString("G17"));

                var objectId = doc.Objects.AddCurve(curve, attrs);
                curve.Dispose();

                if (objectId != Guid.Empty)
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Explicit Euler integration across the composite grid. A point is recorded only when it
        /// lies more than 0.2 step lengths from the previous one, since squared distance is
        /// compared with stepLength² × 0.04. The position advances by the unit direction times
        /// stepLength, so spacing does not depend on speed. Fewer than two points gives null.
        /// </summary>
        private static Polyline? TraceComposite(
            CompositeGrid compositeGrid,
            LbmResult backgroundResult,
            IReadOnlyList<LbmResult> refinementResults,
            Plane plane,
            double startX,
            double startY,
            double stepLength,
            int maxSteps,
            double minSpeed)
        {
            var points = new List<Point3d>(maxSteps + 1);
            double x = startX;
            double y = startY;
            for (int step = 0; step < maxSteps; step++)
            {
                if (!TrySampleCompositeVelocity(compositeGrid, backgroundResult, refinementResults, x, y, out double ux, out double uy, out double speed))
                {
                    break;
                }

                if (!RuntimeCompat.IsFinite(speed) || speed < minSpeed)
                {
                    break;
                }

                Point3d point = plane.PointAt(x, y);
                if (points.Count == 0 || point.DistanceToSquared(points[^1]) > (stepLength * stepLength * 0.04))
                {
                    points.Add(point);
                }

                x += (ux / speed) * stepLength;
                y += (uy / speed) * stepLength;
            }

            if (points.Count < 2)
            {
                return null;
            }

            return new Polyline(points);
        }

        /// <summary>
        /// Same stepping as TraceComposite, sampling a single grid.
        /// </summary>
        private static Polyline? Trace(
            SimulationGrid grid,
            Plane plane,
            LbmResult result,
            double startX,
            double startY,
            double stepLength,
            int maxSteps,
            double minSpeed)
        {
            var points = new List<Point3d>(maxSteps + 1);

            double x = startX;
            double y = startY;
            for (int step = 0; step < maxSteps; step++)
            {
                if (!TrySampleVelocity(grid, result, x, y, out double ux, out double uy, out double speed))
                {
                    break;
                }

                if (!RuntimeCompat.IsFinite(speed) || speed < minSpeed)
                {
                    break;
                }

                Point3d point = plane.PointAt(x, y);
                if (points.Count == 0 || point.DistanceToSquared(points[^1]) > (stepLength * stepLength * 0.04))
                {
                    points.Add(point);
                }

                x += (ux / speed) * stepLength;
                y += (uy / speed) * stepLength;
            }

            if (points.Count < 2)
            {
                return null;
            }

            return new Polyline(points);
        }

        /// <summary>
        /// Refinement results are matched to blocks by index, so the covering block's position is
        /// found by reference in RefinementBlocks. If no block covers the point, or that index has
        /// no result, the background grid is sampled.
        /// </summary>
        private static bool TrySampleCompositeVelocity(
            CompositeGrid compositeGrid,
            LbmResult backgroundResult,
            IReadOnlyList<LbmResult> refinementResults,
            double x,
            double y,
            out double ux,
            out double uy,
            out double speed)
        {
            ux = 0.0;
            uy = 0.0;
            speed = 0.0;

            if (compositeGrid.TryGetCoveringBlock(x, y, out RefinementBlock? block) && block is not null)
            {
                for (int blockIndex = 0; blockIndex < compositeGrid.RefinementBlocks.Count && blockIndex < refinementResults.Count; blockIndex++)
                {
                    if (ReferenceEquals(compositeGrid.RefinementBlocks[blockIndex], block))
                    {
                        return TrySampleVelocity(block.Grid, refinementResults[blockIndex], x, y, out ux, out uy, out speed);
                    }
                }
            }

            return TrySampleVelocity(compositeGrid.BackgroundGrid, backgroundResult, x, y, out ux, out uy, out speed);
        }

        /// <summary>
        /// Takes the value of the containing cell with no interpolation, using floor(offset / cell
        /// size). A point exactly on MaxX gives i = Nx, which is rejected. Solid cells and
        /// non-finite components return false, which ends the trace.
        /// </summary>
        private static bool TrySampleVelocity(
            SimulationGrid grid,
            LbmResult result,
            double x,
            double y,
            out double ux,
            out double uy,
            out double speed)
        {
            ux = 0.0;
            uy = 0.0;
            speed = 0.0;

            if (x < grid.MinX || x > grid.MaxX || y < grid.MinY || y > grid.MaxY)
            {
                return false;
            }

            int i = (int)Math.Floor((x - grid.MinX) / grid.Dx);
            int j = (int)Math.Floor((y - grid.MinY) / grid.Dy);

            if (i < 0 || i >= grid.Nx || j < 0 || j >= grid.Ny)
            {
                return false;
            }

            if (IsSolid(grid, i, j))
            {
                return false;
            }

            ux = result.Ux[i, j];
            uy = result.Uy[i, j];

            if (!RuntimeCompat.IsFinite(ux) || !RuntimeCompat.IsFinite(uy))
            {
                return false;
            }

            speed = Math.Sqrt((ux * ux) + (uy * uy));
            return RuntimeCompat.IsFinite(speed);
        }

        /// <summary>
        /// Indices outside the grid count as solid, as do cells flagged solid or with a solid
        /// fraction of at least 0.5.
        /// </summary>
        private static bool IsSolid(SimulationGrid grid, int i, int j)
        {
            if (i < 0 || i >= grid.Nx || j < 0 || j >= grid.Ny)
            {
                return true;
            }

            return grid.IsSolid[i, j] || grid.SolidFraction[i, j] >= 0.5;
        }
    }
}
