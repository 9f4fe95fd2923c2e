/*
 * Draws a vertical color-bar legend into a Rhino document and traces iso-value contour curves over
 * a speed-colored mesh. Build stacks colored quad strips on the XY plane at z = 0. It then adds a
 * centered title, a subtitle showing the color map's display name, and evenly spaced tick lines
 * with two-decimal value labels to the right of the bar. BuildContours reads per-vertex speeds and
 * rebuilds the mesh with shared vertices. For each threshold it cuts every triangle by linear
 * interpolation along its edges, splitting quads along A–C, and joins the pieces into curves.
 * Every object added gets attributes from CreateLegendAttributes, and text uses a dimension style
 * chosen by its rounded height.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace RhinoLbmPlugin.Visualization
{
    public static class LegendBuilder
    {
        /// <summary>
        /// Packs the positional arguments into a LegendOptions and forwards them. SegmentCount,
        /// Title and DisplayMode keep whatever values a new LegendOptions starts with.
        /// </summary>
        public static void Build(
            RhinoDoc doc,
            Point3d origin,
            double width,
            double height,
            int ticks,
            double minValue,
            double maxValue,
            string unit,
            ColorMapPreset colorMapPreset)
        {
            Build(doc, origin, width, height, new LegendOptions
            {
                TickCount = ticks,
                MinValue = minValue,
                MaxValue = maxValue,
                Unit = unit,
                ColorMapPreset = colorMapPreset
            });
        }

        public static void Build(
            RhinoDoc doc,
            Point3d origin,
            double width,
            double height,
            LegendOptions options)
        {
            // A null options object is replaced by a default one, so the code below reads its
            // properties without null checks.
            options ??= new LegendOptions();

            double minValue = options.MinValue;
            double maxValue = options.MaxValue;
            // Non-finite bounds reset the labelled range to 0..1. An equal or inverted range is
            // widened by 1e-12 so labels can still interpolate; for example min = max = 5 gives
            // every label "5.00".
            if (!RuntimeCompat.IsFinite(minValue) || !RuntimeCompat.IsFinite(maxValue))
            {
                minValue = 0.0;
                maxValue = 1.0;
            }

            if (maxValue <= minValue)
            {
                maxValue = minValue + 1e-12;
            }

            // At least two ticks and two color segments are kept, because tick positions divide by
            // ticks - 1.
            int ticks = Math.Max(2, options.TickCount);
            int segmentCount = Math.Max(2, options.SegmentCount);
            string title = options.Title?.Trim() ?? string.Empty;
            // A blank unit becomes "m/s", which also appears in the fallback title.
            string unit = string.IsNullOrWhiteSpace(options.Unit) ? "m/s" : options.Unit.Trim();
            ColorMapPreset colorMapPreset = options.ColorMapPreset;

            // Every size below is floored at the model's absolute tolerance, or at this fixed
            // floor if that is smaller, so no tick or text height collapses to zero.
            double tolerance = Math.Max(doc.ModelAbsoluteTolerance, 2.3283064365386963e-10);

            // Tick length is 1/25 of the height, capped at 45% of the width; for example height 10
            // and width 1 give min(0.4, 0.45) = 0.4. Zero, negative or non-finite dimensions fall
            // back to the tolerance.
            double tickLength = Math.Min(height / 25.0, width * 0.45);
            if (!RuntimeCompat.IsFinite(tickLength) || tickLength <= 0.0)
            {
                tickLength = tolerance;
            }
            else
            {
                tickLength = Math.Max(tickLength, tolerance);
            }

            // Main text is 90% of the tick length, capped at 40% of the width, and subtitle text
            // is 80% of main text, capped at 32% of the width. With tick 0.4 and width 1 this
            // gives 0.36 and 0.288.
            double mainTextHeight = Math.Max(Math.Min(tickLength * 0.9, width * 0.4), tolerance);
            double subTextHeight = Math.Max(Math.Min(mainTextHeight * 0.8, width * 0.32), tolerance);

            // Ticks must be at least 2.8 tick lengths apart, so the requested count is cut to what
            // the height allows. For example height 10 and tick 0.4 give spacing 1.12, floor(8.93)
            // + 1 = 9, so at most 9 ticks.
            double minTickSpacing = Math.Max(tickLength * 2.8, tolerance);
            int maxTicksByHeight = Math.Max(2, (int)Math.Floor(height / minTickSpacing) + 1);
            ticks = Math.Min(ticks, maxTicksByHeight);

            var colorRect = new Mesh();

            // Each segment is its own quad with four private vertices. The bottom pair is colored
            // at t0 and the top pair at t1, so vertex-color blending gives a continuous gradient
            // along Y. Colors come from the preset evaluated on 0..1, not on minValue..maxValue,
            // so the bar always shows the whole map.
            for (int i = 0; i < segmentCount; i++)
            {
                double t0 = i / (double)segmentCount;
                double t1 = (i + 1) / (double)segmentCount;

                double y0 = origin.Y + t0 * height;
                double y1 = origin.Y + t1 * height;

                var c0 = ColorMap.Evaluate(colorMapPreset, t0, 0.0, 1.0).AsSystemColor();
                var c1 = ColorMap.Evaluate(colorMapPreset, t1, 0.0, 1.0).AsSystemColor();

                // baseIndex is captured before the vertices are added so the face refers to this
                // segment's four vertices. Vertex colors are appended in the same order so their
                // count stays equal to the vertex count.
                int baseIndex = colorRect.Vertices.Count;
                colorRect.Vertices.Add(origin.X, y0, 0.0);
                colorRect.Vertices.Add(origin.X + width, y0, 0.0);
                colorRect.Vertices.Add(origin.X + width, y1, 0.0);
                colorRect.Vertices.Add(origin.X, y1, 0.0);
                colorRect.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 3);

                colorRect.VertexColors.Add(c0);
                colorRect.VertexColors.Add(c0);
                colorRect.VertexColors.Add(c1);
                colorRect.VertexColors.Add(c1);
            }

            if (colorRect.Faces.Count > 0)
            {
                colorRect.Normals.ComputeNormals();
                colorRect.Compact();

                var colorAttrs = CreateLegendAttributes("Mesh", options);
                doc.Objects.AddMesh(colorRect, colorAttrs);
            }

            // The title is centered above the bar with a gap of height/30 and is bottom-aligned,
            // so its text grows upward, away from the bar. An empty title becomes "Speed (unit)".
            double titleGap = Math.Max(height / 30.0, tolerance);
            var titlePoint = new Point3d(origin.X + width * 0.5, origin.Y + height + titleGap, 0.0);
            var titlePlane = new Plane(titlePoint, Vector3d.XAxis, Vector3d.YAxis);

            AddLegendText(
                doc,
                string.IsNullOrWhiteSpace(title) ? $"Speed ({unit})" : title,
                titlePlane,
                mainTextHeight,
                TextHorizontalAlignment.Center,
                TextVerticalAlignment.Bottom,
                "Title",
                options);

            // The subtitle anchor is 1.1 main-text heights above the title anchor, so the
            // color-map name stacks above the title line.
            var subtitlePoint = new Point3d(origin.X + width * 0.5, titlePoint.Y + mainTextHeight * 1.1, 0.0);
            var subtitlePlane = new Plane(subtitlePoint, Vector3d.XAxis, Vector3d.YAxis);

            AddLegendText(
                doc,
                ColorMap.GetDisplayName(colorMapPreset),
                subtitlePlane,
                subTextHeight,
                TextHorizontalAlignment.Center,
                TextVerticalAlignment.Bottom,
                "Subtitle",
                options);

            // Each label starts a quarter tick length to the right of its tick's end.
            double tickGap = tickLength * 0.25;

            for (int i = 0; i < ticks; i++)
            {
                // t runs from 0 to 1 inclusive, so the first tick sits at the bar's bottom with
                // minValue and the last at its top with maxValue. For example 3 ticks over 0..10
                // read 0.00, 5.00, 10.00.
                double t = i / (double)(ticks - 1);
                double y = origin.Y + t * height;
                double value = minValue + t * (maxValue - minValue);

                string label = $"{value:F2}";

                var p0 = new Point3d(origin.X + width, y, 0.0);
                // Tick lines reach only 35% of the tick length past the bar's right edge.
                var p1 = new Point3d(origin.X + width + tickLength * 0.35, y, 0.0);

                var lineAttrs = CreateLegendAttributes("Tick", options);
                doc.Objects.AddLine(p0, p1, lineAttrs);

                var labelPoint = new Point3d(p1.X + tickGap, y, 0.0);
                var labelPlane = new Plane(labelPoint, Vector3d.XAxis, Vector3d.YAxis);

                // Labels use the full tick length as text height, so they get a dimension style
                // separate from the title and subtitle.
                AddLegendText(
                    doc,
                    label,
                    labelPlane,
                    tickLength,
                    TextHorizontalAlignment.Left,
                    TextVerticalAlignment.Middle,
                    "Label",
                    options);
            }
        }

        /// <summary>
        /// Returns false when an input is null, speeds cannot be read or do not match the vertex
        /// count, or the mesh cannot be rebuilt. Otherwise it returns true, even if no curve was
        /// added. Thresholds come from the options' Min/Max and SegmentCount, not from the mesh's
        /// own speed range.
        /// </summary>
        public static bool BuildContours(
            RhinoDoc doc,
            Mesh mesh,
            ObjectAttributes attributes,
            LegendOptions options)
        {
            if (doc is null || mesh is null || attributes is null)
            {
                return false;
            }

            options ??= new LegendOptions();

            // Speeds must be one per vertex, because edge interpolation indexes them by vertex.
            var displaySpeeds = VelocityMeshBuilder.GetDisplaySpeeds(mesh, attributes);
            if (displaySpeeds is null || displaySpeeds.Length != mesh.Vertices.Count)
            {
                return false;
            }

            // Rebuilding merges coincident vertices so neighboring faces share edges and their
            // segment endpoints coincide, which lets JoinCurves link them.
            var contourMesh = CreateContourMesh(mesh, displaySpeeds);
            if (contourMesh is null)
            {
                return false;
            }

            // Speeds are read again from the rebuilt mesh because its vertex order differs from
            // the source, and are checked against its vertex count.
            var contourSpeeds = VelocityMeshBuilder.GetDisplaySpeeds(contourMesh, null);
            if (contourSpeeds is null || contourSpeeds.Length != contourMesh.Vertices.Count)
            {
                return false;
            }

            // A non-finite min falls to 0 and a non-finite max to min + 1. Equal or inverted
            // bounds are widened by 1e-12.
            double minValue = RuntimeCompat.IsFinite(options.MinValue) ? options.MinValue : 0.0;
            double maxValue = RuntimeCompat.IsFinite(options.MaxValue) ? options.MaxValue : minValue + 1.0;
            if (maxValue <= minValue)
            {
                maxValue = minValue + 1e-12;
            }

            var thresholds = CreateContourThresholds(minValue, maxValue, Math.Max(2, options.SegmentCount));
            // An empty threshold list still counts as success with nothing drawn. This happens
            // when min is so large that adding 1e-12 leaves it unchanged.
            if (thresholds.Count == 0)
            {
                return true;
            }

            double tolerance = Math.Max(doc.ModelAbsoluteTolerance, 2.3283064365386963e-10);
            // For each threshold, segments from every face are collected and joined within the
            // tolerance. Each valid curve longer than the tolerance is added as a separate object.
            foreach (double threshold in thresholds)
            {
                var segments = new List<Curve>();
                foreach (var face in contourMesh.Faces)
                {
                    AppendFaceContourSegments(contourMesh, contourSpeeds, face, threshold, tolerance, segments);
                }

                if (segments.Count == 0)
                {
                    continue;
                }

                Curve[]? joinedCurves = Curve.JoinCurves(segments, tolerance);
                // If joining yields nothing, the raw line segments are added one by one instead.
                var curvesToAdd = joinedCurves is { Length: > 0 }
                    ? joinedCurves
                    : segments.ToArray();

                foreach (var curve in curvesToAdd)
                {
                    if (curve is null || !curve.IsValid || curve.GetLength() <= tolerance)
                    {
                        continue;
                    }

                    var curveAttrs = CreateLegendAttributes("Contour", options);
                    doc.Objects.AddCurve(curve, curveAttrs);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the faces into a new mesh, merging vertices whose coordinates map to the same
        /// GetVertexKey. Each merged vertex keeps the speed of the first source vertex seen at that
        /// position. The speeds are attached to the new mesh as VelocityVisualizationData user
        /// data. Returns null on mismatched or empty input.
        /// </summary>
        private static Mesh? CreateContourMesh(Mesh sourceMesh, IReadOnlyList<double> displaySpeeds)
        {
            if (sourceMesh is null || displaySpeeds is null || displaySpeeds.Count != sourceMesh.Vertices.Count)
            {
                return null;
            }

            var contourMesh = new Mesh();
            var contourSpeeds = new List<double>();
            var uniqueVertices = new Dictionary<(long, long, long), int>();

            for (int faceIndex = 0; faceIndex < sourceMesh.Faces.Count; faceIndex++)
            {
                var face = sourceMesh.Faces[faceIndex];
                // Four target slots serve both face kinds; triangles fill and use only the first
                // three.
                int[] targetIndices = new int[4];
                int[] sourceIndices = new int[] { face.A, face.B, face.C, face.D };
                int vertexCount = face.IsQuad ? 4 : 3;

                for (int localIndex = 0; localIndex < vertexCount; localIndex++)
                {
                    int sourceIndex = sourceIndices[localIndex];
                    var vertex = sourceMesh.Vertices[sourceIndex];
                    var key = GetVertexKey(vertex);

                    if (!uniqueVertices.TryGetValue(key, out int targetIndex))
                    {
                        targetIndex = contourMesh.Vertices.Count;
                        contourMesh.Vertices.Add(vertex);
                        contourSpeeds.Add(displaySpeeds[sourceIndex]);
                        uniqueVertices[key] = targetIndex;
                    }

                    targetIndices[localIndex] = targetIndex;
                }

                if (face.IsQuad)
                {
                    contourMesh.Faces.AddFace(targetIndices[0], targetIndices[1], targetIndices[2], targetIndices[3]);
                }
                else
                {
                    contourMesh.Faces.AddFace(targetIndices[0], targetIndices[1], targetIndices[2]);
                }
            }

            // Rejects a result with no geometry, or whose speed list does not line up one-to-one
            // with its vertices.
            if (contourMesh.Vertices.Count == 0 || contourMesh.Faces.Count == 0 || contourSpeeds.Count != contourMesh.Vertices.Count)
            {
                return null;
            }

            contourMesh.UserData.Add(new VelocityVisualizationData(contourSpeeds.ToArray()));
            contourMesh.Weld(Math.PI);
            contourMesh.Compact();
            return contourMesh;
        }

        /// <summary>
        /// Splits the range into segmentCount equal intervals and returns only the interior
        /// boundaries, never min or max; for example 0..10 with 4 segments gives 2.5, 5, 7.5. An
        /// invalid or empty range gives an empty list.
        /// </summary>
        private static List<double> CreateContourThresholds(double minValue, double maxValue, int segmentCount)
        {
            var thresholds = new List<double>();
            if (!RuntimeCompat.IsFinite(minValue) || !RuntimeCompat.IsFinite(maxValue) || maxValue <= minValue)
            {
                return thresholds;
            }

            int contourCount = Math.Max(2, segmentCount);
            double interval = (maxValue - minValue) / contourCount;
            if (!RuntimeCompat.IsFinite(interval) || interval <= 0.0)
            {
                return thresholds;
            }

            for (int i = 1; i < contourCount; i++)
            {
                thresholds.Add(minValue + interval * i);
            }

            if (thresholds.Count == 0)
            {
                thresholds.Add((minValue + maxValue) * 0.5);
            }

            return thresholds;
        }

        /// <summary>
        /// A quad is split into triangles A-B-C and A-C-D, so it can contribute up to two segments
        /// per threshold.
        /// </summary>
        private static void AppendFaceContourSegments(
            Mesh mesh,
            IReadOnlyList<double> displaySpeeds,
            MeshFace face,
            double threshold,
            double tolerance,
            List<Curve> segments)
        {
            AppendTriangleContourSegment(mesh, displaySpeeds, face.A, face.B, face.C, threshold, tolerance, segments);
            if (face.IsQuad)
            {
                AppendTriangleContourSegment(mesh, displaySpeeds, face.A, face.C, face.D, threshold, tolerance, segments);
            }
        }

        /// <summary>
        /// A triangle yields a segment only when exactly two distinct crossing points are found on
        /// its edges. A threshold touching a single vertex, crossing nothing, or giving points
        /// closer than the tolerance adds nothing.
        /// </summary>
        private static void AppendTriangleContourSegment(
            Mesh mesh,
            IReadOnlyList<double> displaySpeeds,
            int a,
            int b,
            int c,
            double threshold,
            double tolerance,
            List<Curve> segments)
        {
            var intersections = new List<Point3d>(2);
            AddEdgeIntersection(mesh, displaySpeeds, a, b, threshold, tolerance, intersections);
            AddEdgeIntersection(mesh, displaySpeeds, b, c, threshold, tolerance, intersections);
            AddEdgeIntersection(mesh, displaySpeeds, c, a, threshold, tolerance, intersections);

            if (intersections.Count != 2)
            {
                return;
            }

            if (intersections[0].DistanceToSquared(intersections[1]) <= tolerance * tolerance)
            {
                return;
            }

            segments.Add(new LineCurve(intersections[0], intersections[1]));
        }

        /// <summary>
        /// A point within the tolerance of one already found is dropped, so a threshold passing
        /// through a corner shared by two edges counts once.
        /// </summary>
        private static void AddEdgeIntersection(
            Mesh mesh,
            IReadOnlyList<double> displaySpeeds,
            int indexA,
            int indexB,
            double threshold,
            double tolerance,
            List<Point3d> intersections)
        {
            if (!TryGetEdgeIntersection(mesh, displaySpeeds, indexA, indexB, threshold, out var point))
            {
                return;
            }

            foreach (var existing in intersections)
            {
                if (existing.DistanceToSquared(point) <= tolerance * tolerance)
                {
                    return;
                }
            }

            intersections.Add(point);
        }

        /// <summary>
        /// Finds where speed, interpolated linearly along the edge, equals the threshold. If one
        /// endpoint lies on the threshold within a relative tolerance, that vertex is returned. If
        /// both do, it returns false, so edges lying on the contour produce no point. Otherwise the
        /// endpoints must lie strictly on opposite sides; for example values 2 and 6 with threshold
        /// 5 give t = 0.75.
        /// </summary>
        private static bool TryGetEdgeIntersection(
            Mesh mesh,
            IReadOnlyList<double> displaySpeeds,
            int indexA,
            int indexB,
            double threshold,
            out Point3d point)
        {
            point = Point3d.Unset;

            double valueA = displaySpeeds[indexA];
            double valueB = displaySpeeds[indexB];
            if (!RuntimeCompat.IsFinite(valueA) || !RuntimeCompat.IsFinite(valueB))
            {
                return false;
            }

            double valueTolerance = GetValueTolerance(threshold, valueA, valueB);
            double deltaA = valueA - threshold;
            double deltaB = valueB - threshold;
            bool aOnThreshold = Math.Abs(deltaA) <= valueTolerance;
            bool bOnThreshold = Math.Abs(deltaB) <= valueTolerance;

            if (aOnThreshold && bOnThreshold)
            {
                return false;
            }

            if (aOnThreshold)
            {
                point = GetMeshVertex(mesh, indexA);
                return point.IsValid;
            }

            if (bOnThreshold)
            {
                point = GetMeshVertex(mesh, indexB);
                return point.IsValid;
            }

            if ((deltaA < 0.0 && deltaB > 0.0) || (deltaA > 0.0 && deltaB < 0.0))
            {
                double t = (threshold - valueA) / (valueB - valueA);
                // Rejects t outside 0..1 or non-finite, which can only come from rounding once the
                // opposite-sign test has passed.
                if (!RuntimeCompat.IsFinite(t) || t < 0.0 || t > 1.0)
                {
                    return false;
                }

                point = Interpolate(GetMeshVertex(mesh, indexA), GetMeshVertex(mesh, indexB), t);
                return point.IsValid;
            }

            return false;
        }

        /// <summary>
        /// The tolerance is 1e-12 times the largest magnitude among the threshold and the two
        /// values, and never below 1e-12; for example values near 1000 give 1e-9.
        /// </summary>
        private static double GetValueTolerance(double threshold, double valueA, double valueB)
        {
            double scale = Math.Max(1.0, Math.Max(Math.Abs(threshold), Math.Max(Math.Abs(valueA), Math.Abs(valueB))));
            return scale * 1e-12;
        }

        /// <summary>
        /// Converts the single-precision mesh vertex to a double-precision point.
        /// </summary>
        private static Point3d GetMeshVertex(Mesh mesh, int index)
        {
            var vertex = mesh.Vertices[index];
            return new Point3d(vertex.X, vertex.Y, vertex.Z);
        }

        private static Point3d Interpolate(Point3d a, Point3d b, double t)
        {
            return new Point3d(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// The style ID is assigned before the property overrides are cleared, so the text takes
        /// its height from the style; the alignments are set afterwards so they persist. If
        /// TextEntity.Create returns null, nothing is added.
        /// </summary>
        private static void AddLegendText(
            RhinoDoc doc,
            string text,
            Plane plane,
            double textHeight,
            TextHorizontalAlignment horizontalAlignment,
            TextVerticalAlignment verticalAlignment,
            string role,
            LegendOptions options)
        {
            var dimStyle = GetOrCreateLegendDimStyle(doc, textHeight);

            var textEntity = TextEntity.Create(
                text,
                plane,
                dimStyle,
                false, // wrapped
                0.0,   // width
                0.0);  // angle

            if (textEntity is null)
            {
                return;
            }

            textEntity.DimensionStyleId = dimStyle.Id;
            textEntity.ClearPropertyOverrides();
            textEntity.TextHorizontalAlignment = horizontalAlignment;
            textEntity.TextVerticalAlignment = verticalAlignment;

            var attrs = CreateLegendAttributes(role, options);
            doc.Objects.AddText(textEntity, attrs);
        }

        /// <summary>
        /// Tags each legend object with user strings for object type, role and the options'
        /// DisplayMode. A blank role is stored as "Legend".
        /// </summary>
        private static ObjectAttributes CreateLegendAttributes(string role, LegendOptions options)
        {
            var attrs = new ObjectAttributes();
            attrs.SetUserString("FastWindObjectType", "Legend");
            attrs.SetUserString("LegendRole", string.IsNullOrWhiteSpace(role) ? "Legend" : role.Trim());
            attrs.SetUserString("LegendDisplayMode", (options ?? new LegendOptions()).DisplayMode.ToString());
            return attrs;
        }

        /// <summary>
        /// Keeps one dimension style per text height rounded to six decimals and named after that
        /// value, so repeated calls reuse it. An existing style is reset to scale 1 and that
        /// height. A new one copies the document's current style. The lookup after Modify or Add
        /// returns the document's instance, falling back to the local copy.
        /// </summary>
        private static DimensionStyle GetOrCreateLegendDimStyle(RhinoDoc doc, double textHeight)
        {
            double rounded = Math.Round(textHeight, 6);
            string styleName = $"FastWindLegend_{rounded:0.######}";

            var existing = doc.DimStyles.FindName(styleName);
            if (existing is not null)
            {
                var updated = existing.Duplicate();
                updated.DimensionScale = 1.0;
                updated.TextHeight = rounded;
                doc.DimStyles.Modify(updated, existing.Id, true);
                return doc.DimStyles.FindName(styleName) ?? updated;
            }

            var dimStyle = doc.DimStyles.Current.Duplicate();
            dimStyle.Name = styleName;
            dimStyle.DimensionScale = 1.0;
            dimStyle.TextHeight = rounded;

            doc.DimStyles.Add(dimStyle, false);
            return doc.DimStyles.FindName(styleName) ?? dimStyle;
        }

        /// <summary>
        /// Scales each coordinate by 1e9 and rounds, so points that agree to about 1e-9 in every
        /// axis share a key; for example X = 1.0000000004 maps to 1000000000.
        /// </summary>
        internal static (long, long, long) GetVertexKey(Point3f vertex)
        {
            double scale = 1_000_000_000.0;
            return (
                (long)Math.Round(vertex.X * scale),
                (long)Math.Round(vertex.Y * scale),
                (long)Math.Round(vertex.Z * scale));
        }
    }
}
