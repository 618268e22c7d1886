/*
 * Turns drawing entities into contour segment dictionaries and draws a tagged reference frame and
 * id mark around a board. Closed polylines and circles become contours directly, and other
 * entities are exploded recursively up to a fixed depth. Loose lines, arcs and open polylines are
 * flattened into segments, deduplicated and greedily chained end to end into closed loops.
 * Segments are shared as dictionaries with "type", "start", "end", "center", "angle" and "radius"
 * keys, and chaining reads them back through SegmentPoint. The drawing methods work inside a
 * caller's transaction: layers and the registered application should exist before TagEntity
 * attaches xdata to new entities.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        /// <summary>
        /// Returns a contour only for a closed polyline or a circle, and null for anything else,
        /// including open polylines, so callers can fall back to exploding. Each polyline vertex i
        /// yields the segment from vertex i to (i + 1) % n, so the last segment wraps back to
        /// vertex 0 and closes the loop.
        /// </summary>
        private static ExportContour ExportEntity(Entity entity)
        {
            Polyline polyline = entity as Polyline;
            if (polyline != null)
            {
                if (!polyline.Closed)
                {
                    return null;
                }

                var segments = new List<Dictionary<string, object>>();
                int vertexCount = polyline.NumberOfVertices;
                for (int index = 0; index < vertexCount; index++)
                {
                    int next = (index + 1) % vertexCount;
                    Point2d start = polyline.GetPoint2dAt(index);
                    Point2d end = polyline.GetPoint2dAt(next);
                    double bulge = polyline.GetBulgeAt(index);
                    // A bulge within 1e-9 of zero is treated as straight, so floating-point noise
                    // does not produce degenerate arcs.
                    if (Math.Abs(bulge) < 1e-9)
                    {
                        segments.Add(new Dictionary<string, object>
                        {
                            { "type", "line" },
                            { "start", Point(start.X, start.Y) },
                            { "end", Point(end.X, end.Y) }
                        });
                        continue;
                    }

                    // Bulge is the tangent of a quarter of the included angle, so the sweep is
                    // 4·atan(bulge) in degrees with its sign kept: bulge 1 gives 4·45 = 180 (a
                    // counterclockwise semicircle), and bulge -1 gives -180.
                    double angle = (4.0 * Math.Atan(bulge)) * 180.0 / Math.PI;
                    Point2d center = ArcCenterFromBulge(start, end, bulge);
                    segments.Add(new Dictionary<string, object>
                    {
                        { "type", "arc" },
                        { "start", Point(start.X, start.Y) },
                        { "end", Point(end.X, end.Y) },
                        { "center", Point(center.X, center.Y) },
                        { "angle", Round(angle) }
                    });
                }

                return new ExportContour(segments);
            }

            Circle circle = entity as Circle;
            if (circle != null)
            {
                // A circle is a single segment with only a center and a radius, with no start or
                // end points.
                var segments = new List<Dictionary<string, object>>();
                segments.Add(new Dictionary<string, object>
                {
                    { "type", "circle" },
                    { "center", Point(circle.Center.X, circle.Center.Y) },
                    { "radius", Round(circle.Radius) }
                });
                return new ExportContour(segments);
            }

            return null;
        }

        /// <summary>
        /// The inverse of ExportEntity. A contour whose only segment is a circle becomes a Circle;
        /// any other becomes a closed polyline with one vertex per segment at its start, where an
        /// arc's vertex takes the bulge tan(angle / 4) of its signed sweep in degrees and a line's
        /// takes 0. The entity is put on layer but not appended.
        /// </summary>
        private static Entity CreateContourEntity(Dictionary<string, object> contour, string layer)
        {
            List<Dictionary<string, object>> segments = GetObjectList(contour, "segments");
            if (segments.Count == 1 && GetString(segments[0], "type") == "circle")
            {
                List<double> center = GetNumberList(segments[0], "center");
                var circle = new Circle();
                circle.Center = new Point3d(center[0], center[1], 0);
                circle.Radius = GetDouble(segments[0], "radius");
                circle.Layer = layer;
                return circle;
            }

            var polyline = new Polyline();
            for (int index = 0; index < segments.Count; index++)
            {
                List<double> start = GetNumberList(segments[index], "start");
                double bulge = GetString(segments[index], "type") == "arc"
                    ? Math.Tan(GetDouble(segments[index], "angle") * Math.PI / 180.0 / 4.0)
                    : 0;
                polyline.AddVertexAt(index, new Point2d(start[0], start[1]), bulge, 0, 0);
            }
            polyline.Closed = true;
            polyline.Layer = layer;
            return polyline;
        }

        /// <summary>
        /// Collects contours from an entity, descending into exploded children while depth is at
        /// most 4, so nesting is limited to five levels. Lines and arcs yield no contour here
        /// because they are handled by EntityToLooseSegments.
        /// </summary>
        private static List<ExportContour> ExportEntityContours(Entity entity, int depth = 0)
        {
            var results = new List<ExportContour>();
            if (entity == null || depth > 4)
            {
                return results;
            }

            ExportContour exact = ExportEntity(entity);
            if (exact != null)
            {
                results.Add(exact);
                return results;
            }

            if (IsKnownUnsupportedNonContour(entity))
            {
                return results;
            }

            foreach (Entity child in ExplodeEntity(entity))
            {
                // Exploded children are owned by this method and are disposed once their contours
                // have been read.
                using (child)
                {
                    results.AddRange(ExportEntityContours(child, depth + 1));
                }
            }

            return results;
        }

        /// <summary>
        /// Flattens an entity into unchained segment dictionaries for AssembleLooseSegments, using
        /// the same depth limit as ExportEntityContours. Closed polylines do not match the
        /// open-polyline branch, so they fall through to explosion and contribute their pieces as
        /// loose segments.
        /// </summary>
        private static List<Dictionary<string, object>> EntityToLooseSegments(Entity entity, int depth = 0)
        {
            var results = new List<Dictionary<string, object>>();
            if (entity == null || depth > 4)
            {
                return results;
            }

            Line line = entity as Line;
            if (line != null)
            {
                results.Add(new Dictionary<string, object>
                {
                    { "type", "line" },
                    { "start", Point(line.StartPoint.X, line.StartPoint.Y) },
                    { "end", Point(line.EndPoint.X, line.EndPoint.Y) }
                });
                return results;
            }

            Arc arc = entity as Arc;
            if (arc != null)
            {
                // The arc's radian angles become a counterclockwise sweep in degrees: a start of
                // 350° and an end of 10° give -340, which NormalizeArcAngle turns into 20.
                double angle = NormalizeArcAngle((arc.EndAngle - arc.StartAngle) * 180.0 / Math.PI);
                results.Add(new Dictionary<string, object>
                {
                    { "type", "arc" },
                    { "start", Point(arc.StartPoint.X, arc.StartPoint.Y) },
                    { "end", Point(arc.EndPoint.X, arc.EndPoint.Y) },
                    { "center", Point(arc.Center.X, arc.Center.Y) },
                    { "angle", Round(angle) }
                });
                return results;
            }

            Polyline polyline = entity as Polyline;
            if (polyline != null && !polyline.Closed)
            {
                // An open polyline with n vertices gives n - 1 segments and no wrap-around, so 0
                // or 1 vertices give none.
                for (int index = 0; index < polyline.NumberOfVertices - 1; index++)
                {
                    results.Add(PolylineSegment(polyline, index, index + 1));
                }
                return results;
            }

            if (IsKnownUnsupportedNonContour(entity))
            {
                return results;
            }

            foreach (Entity child in ExplodeEntity(entity))
            {
                using (child)
                {
                    results.AddRange(EntityToLooseSegments(child, depth + 1));
                }
            }

            return results;
        }

        /// <summary>
        /// Explodes an entity one level and returns only the Entity children, and the caller must
        /// dispose them. Non-entity results are disposed here, and any exception from Explode
        /// produces an empty list instead of propagating.
        /// </summary>
        private static List<Entity> ExplodeEntity(Entity entity)
        {
            var results = new List<Entity>();
            if (entity == null)
            {
                return results;
            }

            if (IsKnownUnsupportedNonContour(entity))
            {
                return results;
            }

            using (var objects = new DBObjectCollection())
            {
                try
                {
                    entity.Explode(objects);
                }
                catch
                {
                    return results;
                }

                foreach (DBObject obj in objects)
                {
                    Entity childEntity = obj as Entity;
                    if (childEntity != null)
                    {
                        results.Add(childEntity);
                    }
                    else if (obj != null)
                    {
                        obj.Dispose();
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Converts the polyline span from vertex index to vertex next into a line or bulge arc,
        /// using the same 1e-9 threshold and angle rule as ExportEntity.
        /// </summary>
        private static Dictionary<string, object> PolylineSegment(Polyline polyline, int index, int next)
        {
            Point2d start = polyline.GetPoint2dAt(index);
            Point2d end = polyline.GetPoint2dAt(next);
            double bulge = polyline.GetBulgeAt(index);

            if (Math.Abs(bulge) < 1e-9)
            {
                return new Dictionary<string, object>
                {
                    { "type", "line" },
                    { "start", Point(start.X, start.Y) },
                    { "end", Point(end.X, end.Y) }
                };
            }

            double angle = (4.0 * Math.Atan(bulge)) * 180.0 / Math.PI;
            Point2d center = ArcCenterFromBulge(start, end, bulge);
            return new Dictionary<string, object>
            {
                { "type", "arc" },
                { "start", Point(start.X, start.Y) },
                { "end", Point(end.X, end.Y) },
                { "center", Point(center.X, center.Y) },
                { "angle", Round(angle) }
            };
        }

        /// <summary>
        /// Greedily builds chains: it takes the first remaining segment, then rescans from the
        /// start after every attachment until a full pass finds no segment within 1e-3 of either
        /// chain end. Each remaining segment is taken at most once, so the work is roughly
        /// quadratic in the segment count. For example, A (0,0)-(10,0), B (10,10)-(10,0) and C
        /// (0,0)-(10,10) give A, B reversed, then C reversed, ending at (0,0) and closing a
        /// three-segment contour.
        /// </summary>
        private static List<ExportContour> AssembleLooseSegments(List<Dictionary<string, object>> segments, List<string> ignored)
        {
            var contours = new List<ExportContour>();
            var remaining = DeduplicateSegments(segments, ignored);

            while (remaining.Count > 0)
            {
                var chain = new List<Dictionary<string, object>>();
                var current = remaining[0];
                remaining.RemoveAt(0);
                chain.Add(current);

                var chainStart = SegmentPoint(current, "start");
                var chainEnd = SegmentPoint(current, "end");
                bool attached = true;

                while (attached && remaining.Count > 0)
                {
                    attached = false;
                    // Tests are ordered end-to-start, end-to-end, start-to-end, then
                    // start-to-start. Where several segments meet at one point, the first match in
                    // list order wins.
                    for (int index = 0; index < remaining.Count; index++)
                    {
                        var candidate = remaining[index];
                        var candidateStart = SegmentPoint(candidate, "start");
                        var candidateEnd = SegmentPoint(candidate, "end");

                        if (SamePoint(chainEnd, candidateStart, 1e-3))
                        {
                            chain.Add(candidate);
                            chainEnd = candidateEnd;
                            remaining.RemoveAt(index);
                            attached = true;
                            break;
                        }

                        if (SamePoint(chainEnd, candidateEnd, 1e-3))
                        {
                            // A segment touching by its end is reversed so that the chain's list
                            // order always follows one walking direction.
                            var reversed = ReverseSegment(candidate);
                            chain.Add(reversed);
                            chainEnd = SegmentPoint(reversed, "end");
                            remaining.RemoveAt(index);
                            attached = true;
                            break;
                        }

                        if (SamePoint(chainStart, candidateEnd, 1e-3))
                        {
                            // A prepended segment becomes the new head, so chainStart moves to the
                            // candidate's far end.
                            chain.Insert(0, candidate);
                            chainStart = candidateStart;
                            remaining.RemoveAt(index);
                            attached = true;
                            break;
                        }

                        if (SamePoint(chainStart, candidateStart, 1e-3))
                        {
                            var reversed = ReverseSegment(candidate);
                            chain.Insert(0, reversed);
                            chainStart = SegmentPoint(reversed, "start");
                            remaining.RemoveAt(index);
                            attached = true;
                            break;
                        }
                    }
                }

                // A chain counts only if it has at least two segments and its two free ends
                // coincide. Anything else is discarded with a message that records its segment
                // count.
                if (chain.Count >= 2 && SamePoint(chainStart, chainEnd, 1e-3))
                {
                    contours.Add(new ExportContour(chain));
                }
                else if (ignored != null)
                {
                    ignored.Add("跳过未闭合散段链，片段数=" + chain.Count);
                }
            }

            return contours;
        }

        /// <summary>
        /// Keeps the first occurrence of each SegmentKey in input order and adds one message to
        /// ignored for every dropped duplicate.
        /// </summary>
        private static List<Dictionary<string, object>> DeduplicateSegments(List<Dictionary<string, object>> segments, List<string> ignored)
        {
            var result = new List<Dictionary<string, object>>();
            var seen = new HashSet<string>();

            foreach (var segment in segments)
            {
                string key = SegmentKey(segment);
                if (seen.Contains(key))
                {
                    if (ignored != null)
                    {
                        ignored.Add("跳过重复散段");
                    }
                    continue;
                }

                seen.Add(key);
                result.Add(segment);
            }

            return result;
        }

        /// <summary>
        /// Builds a comparison key from rounded, invariant-culture coordinates. Line keys sort
        /// their two endpoints ordinally, so "line|10,0|0,0" and "line|0,0|10,0" both become
        /// "line|0,0|10,0". Arc keys keep start, end, center and signed angle in order.
        /// </summary>
        private static string SegmentKey(Dictionary<string, object> segment)
        {
            string type = Convert.ToString(segment.ContainsKey("type") ? segment["type"] : "", CultureInfo.InvariantCulture);
            string start = PointKey(SegmentPoint(segment, "start"));
            string end = PointKey(SegmentPoint(segment, "end"));
            if (type == "arc")
            {
                string angle = segment.ContainsKey("angle") ? Round(Convert.ToDouble(segment["angle"], CultureInfo.InvariantCulture)).ToString("0.###", CultureInfo.InvariantCulture) : "";
                return type + "|" + start + "|" + end + "|" + PointKey(SegmentPoint(segment, "center")) + "|" + angle;
            }
            if (string.CompareOrdinal(start, end) > 0)
            {
                var swap = start;
                start = end;
                end = swap;
            }
            return type + "|" + start + "|" + end;
        }

        /// <summary>
        /// A missing point or one with fewer than two coordinates gives an empty string. Invariant
        /// formatting keeps "." as the decimal mark, so the comma separator stays unambiguous.
        /// </summary>
        private static string PointKey(List<double> point)
        {
            if (point == null || point.Count < 2)
            {
                return "";
            }
            return Round(point[0]).ToString("0.###", CultureInfo.InvariantCulture) + "," + Round(point[1]).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing key gives an empty list, which SamePoint never matches and PointKey turns into
        /// an empty string.
        /// </summary>
        private static List<double> SegmentPoint(Dictionary<string, object> segment, string key)
        {
            object value;
            if (!segment.TryGetValue(key, out value))
            {
                return new List<double>();
            }
            return ToNumberList(value);
        }

        /// <summary>
        /// Compares only X and Y using Euclidean distance, and the tolerance is inclusive. Short or
        /// null lists never match.
        /// </summary>
        private static bool SamePoint(List<double> a, List<double> b, double tolerance)
        {
            if (a == null || b == null || a.Count < 2 || b.Count < 2)
            {
                return false;
            }
            return Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2)) <= tolerance;
        }

        /// <summary>
        /// Swaps the start and end points and, for arcs, negates the signed sweep so that the arc
        /// still runs from the new start to the new end: a 90° arc becomes -90°.
        /// </summary>
        private static Dictionary<string, object> ReverseSegment(Dictionary<string, object> segment)
        {
            var result = CloneObject(segment);
            object oldStart = result.ContainsKey("start") ? result["start"] : null;
            object oldEnd = result.ContainsKey("end") ? result["end"] : null;
            result["start"] = oldEnd;
            result["end"] = oldStart;
            if (Convert.ToString(result["type"], CultureInfo.InvariantCulture) == "arc" && result.ContainsKey("angle"))
            {
                result["angle"] = -Convert.ToDouble(result["angle"], CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// Brings any angle into the range 0 to 360 inclusive: -340 becomes 20, 370 becomes 10,
        /// -720 becomes 0, and 360 stays 360.
        /// </summary>
        private static double NormalizeArcAngle(double angle)
        {
            while (angle <= -360) angle += 360;
            while (angle > 360) angle -= 360;
            if (angle < 0) angle += 360;
            return angle;
        }

        /// <summary>
        /// Places the center on the perpendicular bisector of the chord, at a distance of chord /
        /// (2·tan(θ/2)) along the left normal (-dy, dx). For a sweep larger than 180° the tangent
        /// is negative, so the center moves to the right side of the chord.
        /// </summary>
        internal static Point2d ArcCenterFromBulge(Point2d start, Point2d end, double bulge)
        {
            double chord = start.GetDistanceTo(end);
            double theta = 4.0 * Math.Atan(bulge);
            double midX = (start.X + end.X) / 2.0;
            double midY = (start.Y + end.Y) / 2.0;
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            double ux = -dy / length;
            double uy = dx / length;
            double distance = chord / (2.0 * Math.Tan(theta / 2.0));
            return new Point2d(midX + ux * distance, midY + uy * distance);
        }

        /// <summary>
        /// Adds a closed rectangular frame around the board outline, enlarged by a margin, plus
        /// four labels. It returns the frame's bounds, which DrawMark uses for placement. The frame
        /// layer is unlocked before anything is placed on it.
        /// </summary>
        private static Bounds DrawWorkarea(Database db, Transaction tr, BlockTableRecord ms, Dictionary<string, object> payload, Dictionary<string, string> baseTags)
        {
            SetLayerLocked(db, tr, "WH_BOARD_WORKAREA", false);
            var contour = ContourFromPayload(payload);
            Bounds boardBounds = Bounds.FromContour(contour);
            // Width and height are floored at 1 so that a degenerate outline still gives a usable
            // frame and sensible text sizes.
            double width = Math.Max(1.0, boardBounds.MaxX - boardBounds.MinX);
            double height = Math.Max(1.0, boardBounds.MaxY - boardBounds.MinY);
            // The margin is half the larger board side, clamped to the range 200 to 2000: a
            // 1200×600 board gets 600, a 300×100 board gets 200, and a 6000-wide board gets 2000.
            double margin = Math.Min(2000.0, Math.Max(200.0, Math.Max(width, height) * 0.5));
            double minX = boardBounds.MinX - margin;
            double minY = boardBounds.MinY - margin;
            double maxX = boardBounds.MaxX + margin;
            double maxY = boardBounds.MaxY + margin;

            var boundary = new Polyline();
            boundary.Layer = "WH_BOARD_WORKAREA";
            boundary.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            boundary.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            boundary.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            boundary.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            boundary.Closed = true;
            var boundaryTags = new Dictionary<string, string>(baseTags);
            // The frame's tags copy the base tags and add the margin, so the shared base
            // dictionary is not modified.
            boundaryTags["margin"] = Round(margin).ToString(CultureInfo.InvariantCulture);
            TagEntity(boundary, boundaryTags, WorkareaRole);
            ms.AppendEntity(boundary);
            tr.AddNewlyCreatedDBObject(boundary, true);

            // Text height is 2.5% of the larger side, clamped between 28 and 90. For a 1200 board
            // with a 600 margin, this gives height 30 and an offset of max(40.5, min(108, 120)) =
            // 108 outside each edge.
            double textHeight = Math.Max(28.0, Math.Min(90.0, Math.Max(width, height) * 0.025));
            double textOffset = Math.Max(textHeight * 1.35, Math.Min(margin * 0.18, 120.0));
            AddWorkareaText(ms, tr, baseTags, "REFERENCE ONLY - NOT IMPORTED TO 3D", (minX + maxX) / 2.0, maxY + textOffset, textHeight, 0);
            AddWorkareaText(ms, tr, baseTags, "DRAW OR EDIT CLOSED CONTOURS INSIDE THIS FRAME", (minX + maxX) / 2.0, minY - textOffset, textHeight, 0);
            // Side labels are rotated by π/2 radians so that they run along the vertical edges.
            AddWorkareaText(ms, tr, baseTags, "WORK AREA BOUNDARY", minX - textOffset, (minY + maxY) / 2.0, textHeight, Math.PI / 2.0);
            AddWorkareaText(ms, tr, baseTags, "KEEP FINAL BOARD PROFILE CLOSED", maxX + textOffset, (minY + maxY) / 2.0, textHeight, Math.PI / 2.0);

            return new Bounds { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
        }

        /// <summary>
        /// Places a single text line with the board and face-board ids, centered horizontally
        /// within the frame and just above its bottom edge. The text is tagged with the role
        /// "mark".
        /// </summary>
        private static void DrawMark(Transaction tr, BlockTableRecord ms, Dictionary<string, object> payload, Dictionary<string, string> baseTags, Bounds workareaBounds)
        {
            var contour = ContourFromPayload(payload);
            Bounds bounds = Bounds.FromContour(contour);
            var text = new DBText();
            text.Layer = "WH_BOARD_MARK";
            text.TextString = "WH boardId=" + GetString(payload, "boardId") + " faceBoardId=" + GetString(payload, "faceBoardId");
            double contourSize = Math.Max(bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY);
            // Mark height is 1.5% of the larger outline side, clamped between 12 and 22: a 1200
            // outline gives 18 and a vertical inset of max(45, 45) = 45.
            text.Height = Math.Max(12.0, Math.Min(22.0, contourSize * 0.015));
            double x = (workareaBounds.MinX + workareaBounds.MaxX) / 2.0;
            double y = workareaBounds.MinY + Math.Max(text.Height * 2.5, 45.0);
            text.Position = new Point3d(x, y, 0);
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            // Centered text is placed by its AlignmentPoint, so this is set to the same point as
            // Position.
            text.AlignmentPoint = new Point3d(x, y, 0);
            TagEntity(text, baseTags, "mark");
            ms.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
        }

        private static void AddWorkareaText(BlockTableRecord ms, Transaction tr, Dictionary<string, string> baseTags, string text, double x, double y, double height, double rotation)
        {
            var label = new DBText();
            label.Layer = "WH_BOARD_WORKAREA";
            label.TextString = text;
            label.Height = height;
            label.Position = new Point3d(x, y, 0);
            label.HorizontalMode = TextHorizontalMode.TextCenter;
            label.VerticalMode = TextVerticalMode.TextVerticalMid;
            label.AlignmentPoint = new Point3d(x, y, 0);
            label.Rotation = rotation;
            // Each label copies the base tags and adds kind=label, so the frame and its labels
            // share the same role but can still be told apart.
            var tags = new Dictionary<string, string>(baseTags);
            tags["kind"] = "label";
            TagEntity(label, tags, WorkareaRole);
            ms.AppendEntity(label);
            tr.AddNewlyCreatedDBObject(label, true);
        }

        /// <summary>
        /// Creates the layer with the given ACI color only if it is missing. The table is upgraded
        /// to write only then, and an existing layer keeps its current color.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string name, short colorIndex)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(name))
            {
                return;
            }

            layers.UpgradeOpen();
            var record = new LayerTableRecord();
            record.Name = name;
            record.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            layers.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Does nothing when the layer does not exist, so it can safely be called before
        /// EnsureLayer has run.
        /// </summary>
        private static void SetLayerLocked(Database db, Transaction tr, string name, bool locked)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layers.Has(name))
            {
                return;
            }
            var record = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite);
            record.IsLocked = locked;
        }

        private static void SetLayerPlottable(Database db, Transaction tr, string name, bool plottable)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layers.Has(name))
            {
                return;
            }
            var record = (LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite);
            record.IsPlottable = plottable;
        }

        /// <summary>
        /// The application name has to be registered in the database before xdata using it can be
        /// attached, so this should run before TagEntity in the same database.
        /// </summary>
        private static void EnsureRegApp(Database db, Transaction tr, string name)
        {
            var regApps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (regApps.Has(name))
            {
                return;
            }

            regApps.UpgradeOpen();
            var record = new RegAppTableRecord();
            record.Name = name;
            regApps.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Extra tags are applied last, so they overwrite base keys, including schema and the ids.
        /// </summary>
        private static Dictionary<string, string> MakeBaseTags(string boardId, string faceBoardId, string sessionId, Dictionary<string, string> extraTags = null)
        {
            var tags = new Dictionary<string, string>
            {
                { "schema", Schema },
                { "boardId", boardId },
                { "faceBoardId", faceBoardId },
                { "sessionId", sessionId }
            };

            if (extraTags != null)
            {
                foreach (var entry in extraTags)
                {
                    tags[entry.Key] = entry.Value;
                }
            }
            return tags;
        }

        /// <summary>
        /// Replaces the entity's xdata with one block for XDataApp, made of one key=value string
        /// per tag with the role last: for example "boardId=B1" followed by "role=mark". Tags with
        /// null values are left out.
        /// </summary>
        private static void TagEntity(Entity entity, Dictionary<string, string> baseTags, string role)
        {
            var buffer = new List<TypedValue>();
            buffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, XDataApp));
            foreach (var entry in baseTags)
            {
                if (entry.Value == null)
                {
                    continue;
                }
                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, entry.Key + "=" + entry.Value));
            }
            buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "role=" + role));
            entity.XData = new ResultBuffer(buffer.ToArray());
        }
    }
}
