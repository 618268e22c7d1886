/*
 * Validates and normalizes JSON-decoded board payloads, in which objects arrive as string-keyed
 * dictionaries and arrays arrive as either object[] or List<object>. NormalizeBatchBoards turns a
 * batch request into one self-contained board body per entry, using the strict list reader and the
 * session-id lookups, and stamps each body with the batch's session id. TranslatePayload shifts
 * every point of an outline and its holes. ExportContour measures extents and re-expresses
 * segments relative to an origin, and Bounds and ContourGroupCandidate build overlap tests on
 * those extents. Every coordinate that gets written passes through the same six-decimal Round.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Exception = System.Exception;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        private static List<Dictionary<string, object>> NormalizeBatchBoards(Dictionary<string, object> payload)
        {
            // A missing or null "boards" key comes back as an empty list rather than an error, so
            // the count check below reports both cases as INVALID_BATCH.
            var boards = GetStrictObjectList(payload, "boards", "INVALID_BATCH");
            if (boards.Count == 0)
                throw new BridgeException("INVALID_BATCH", "boards must be a non-empty array", 400);

            var sessionId = BatchSessionId(payload);
            var output = new List<Dictionary<string, object>>();
            for (int i = 0; i < boards.Count; i++)
            {
                var item = boards[i];
                Dictionary<string, object> body;
                // An entry is either a board body itself or a wrapper whose "payload" holds the
                // body. A non-null "payload" that is not an object is rejected with the entry's
                // index rather than treated as a plain body.
                if (item.ContainsKey("payload") && item["payload"] != null)
                {
                    var nested = item["payload"] as Dictionary<string, object>;
                    if (nested == null)
                        throw new BridgeException("INVALID_BATCH", "boards[" + i + "] is not a board payload", 400);
                    body = CloneObject(nested);
                }
                else
                {
                    body = CloneObject(item);
                }

                // Wrapper-level identity and size fields fill only gaps in the body, so values
                // already inside the payload win. For example, a wrapper {boardId:"B1",
                // payload:{name:"Top"}} yields a body with both the name and boardId "B1".
                foreach (var key in new[] { "boardId", "faceBoardId", "name", "width", "depth" })
                    if (!body.ContainsKey(key) || body[key] == null)
                        if (item.ContainsKey(key) && item[key] != null)
                            body[key] = item[key];

                if (!body.ContainsKey("schema")) body["schema"] = Schema;
                if (!body.ContainsKey("units")) body["units"] = "mm";
                var meta = EnsureMeta(body);
                // The batch session id overwrites any session id the board carried, so every board
                // in one batch reports the same session.
                meta["sessionId"] = sessionId;
                output.Add(body);
            }
            return output;
        }

        private static Dictionary<string, object> CloneObject(Dictionary<string, object> source)
        {
            return JsonCodec.CloneDictionary(source);
        }

        /// <summary>
        /// Looks in meta first and then at the top level, which is the reverse of
        /// RequestSessionId's order. Given {sessionId:"a", meta:{sessionId:"b"}}, this returns "b"
        /// while RequestSessionId returns "a". Calling this also adds an empty meta to a payload
        /// that had none.
        /// </summary>
        private static string PayloadSessionId(Dictionary<string, object> payload, string fallback)
        {
            var meta = EnsureMeta(payload);
            object raw;
            if (meta.TryGetValue("sessionId", out raw) && raw != null)
                return Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (payload.TryGetValue("sessionId", out raw) && raw != null)
                return Convert.ToString(raw, CultureInfo.InvariantCulture);
            return fallback;
        }

        /// <summary>
        /// Unlike PayloadSessionId, this leaves the payload unchanged when meta is absent. It
        /// throws BAD_PAYLOAD if meta is present but is not an object.
        /// </summary>
        private static string RequestSessionId(Dictionary<string, object> payload, string fallback)
        {
            object raw;
            if (payload.TryGetValue("sessionId", out raw) && raw != null)
                return Convert.ToString(raw, CultureInfo.InvariantCulture);
            var meta = GetObject(payload, "meta");
            if (meta.TryGetValue("sessionId", out raw) && raw != null)
                return Convert.ToString(raw, CultureInfo.InvariantCulture);
            return fallback;
        }

        private static string BatchSessionId(Dictionary<string, object> payload)
        {
            return RequestSessionId(payload, "quadano-board-batch");
        }

        /// <summary>
        /// Returns the live meta dictionary, so writes through it land in the payload. A meta value
        /// that is missing, null or not an object is replaced by a new empty dictionary.
        /// </summary>
        private static Dictionary<string, object> EnsureMeta(Dictionary<string, object> payload)
        {
            object raw;
            if (payload.TryGetValue("meta", out raw) && raw is Dictionary<string, object>)
                return (Dictionary<string, object>)raw;
            var meta = new Dictionary<string, object>();
            payload["meta"] = meta;
            return meta;
        }

        /// <summary>
        /// A missing "outer" gives an empty segment list, and ExportContour cannot take an empty
        /// list because its Min/Max calls throw on no points.
        /// </summary>
        private static ExportContour ContourFromPayload(Dictionary<string, object> payload)
        {
            var outer = GetObject(payload, "outer");
            return new ExportContour(GetObjectList(outer, "segments"));
        }

        /// <summary>
        /// Outer and inner contours are each rebuilt from copies and written back into the copied
        /// payload. Inner entries that are not objects are dropped from the resulting "inners"
        /// array.
        /// </summary>
        private static Dictionary<string, object> TranslatePayload(Dictionary<string, object> payload, double dx, double dy)
        {
            var output = CloneObject(payload);
            output["outer"] = TranslateContour(GetObject(output, "outer"), dx, dy);
            var inners = new List<object>();
            foreach (var inner in GetObjectList(output, "inners"))
                inners.Add(TranslateContour(inner, dx, dy));
            output["inners"] = inners.ToArray();
            return output;
        }

        /// <summary>
        /// Every segment gets start, end and center shifted where present, so circles and arcs move
        /// with their centers while any radius stays unchanged.
        /// </summary>
        private static Dictionary<string, object> TranslateContour(Dictionary<string, object> contour, double dx, double dy)
        {
            var output = CloneObject(contour);
            var segments = new List<object>();
            foreach (var segment in GetObjectList(output, "segments"))
            {
                var moved = CloneObject(segment);
                TranslatePoint(moved, "start", dx, dy);
                TranslatePoint(moved, "end", dx, dy);
                TranslatePoint(moved, "center", dx, dy);
                segments.Add(moved);
            }
            output["segments"] = segments.ToArray();
            return output;
        }

        /// <summary>
        /// Values that are missing, null, or not an object[] or List&lt;object&gt; are left
        /// unchanged, as are those with fewer than two numbers. Any third coordinate is dropped
        /// when the point is rewritten as [x, y]. Example: [10, 20] shifted by (5, -20) becomes
        /// [15, 0].
        /// </summary>
        private static void TranslatePoint(Dictionary<string, object> segment, string key, double dx, double dy)
        {
            object raw;
            if (!segment.TryGetValue(key, out raw) || raw == null) return;
            var points = ToNumberList(raw);
            if (points.Count < 2) return;
            segment[key] = new object[] { Round(points[0] + dx), Round(points[1] + dy) };
        }

        /// <summary>
        /// A missing key yields a detached empty dictionary that is not stored in data. A key
        /// present with a null or non-object value throws BAD_PAYLOAD.
        /// </summary>
        private static Dictionary<string, object> GetObject(Dictionary<string, object> data, string key)
        {
            object raw;
            if (!data.TryGetValue(key, out raw))
                return new Dictionary<string, object>();
            var value = raw as Dictionary<string, object>;
            if (value == null)
                throw new BridgeException("BAD_PAYLOAD", key + " 不是对象", 400);
            return value;
        }

        /// <summary>
        /// A lenient reader: missing, null and unrecognized values all give an empty list, and
        /// non-object elements are silently skipped. A List&lt;Dictionary&gt; is returned as the
        /// same instance, so changes to it reach the payload.
        /// </summary>
        private static List<Dictionary<string, object>> GetObjectList(Dictionary<string, object> data, string key)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return new List<Dictionary<string, object>>();
            if (raw is object[])
                return ((object[])raw).Select(item => item as Dictionary<string, object>).Where(item => item != null).ToList();
            if (raw is List<object>)
                return ((List<object>)raw).Select(item => item as Dictionary<string, object>).Where(item => item != null).ToList();
            if (raw is List<Dictionary<string, object>>)
                return (List<Dictionary<string, object>>)raw;
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Returns null for a missing or null key, so callers can tell "absent" apart from "empty".
        /// A value that is present but is not a list throws with the caller's error code.
        /// </summary>
        private static List<object> GetRawList(Dictionary<string, object> data, string key, string code)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return null;
            if (raw is object[])
                return ((object[])raw).ToList();
            if (raw is List<object>)
                return (List<object>)raw;
            if (raw is List<Dictionary<string, object>>)
                return ((List<Dictionary<string, object>>)raw).Cast<object>().ToList();
            throw new BridgeException(code, key + " must be an array", 400);
        }

        /// <summary>
        /// Stricter than GetObjectList: the first non-object element aborts with its index, and a
        /// non-array value throws instead of being ignored. A missing key still yields an empty
        /// list.
        /// </summary>
        private static List<Dictionary<string, object>> GetStrictObjectList(Dictionary<string, object> data, string key, string code)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return new List<Dictionary<string, object>>();
            var output = new List<Dictionary<string, object>>();
            if (raw is object[])
            {
                var array = (object[])raw;
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array[i] as Dictionary<string, object>;
                    if (item == null)
                        throw new BridgeException(code, key + "[" + i + "] is not an object", 400);
                    output.Add(item);
                }
                return output;
            }
            if (raw is List<object>)
            {
                var list = (List<object>)raw;
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i] as Dictionary<string, object>;
                    if (item == null)
                        throw new BridgeException(code, key + "[" + i + "] is not an object", 400);
                    output.Add(item);
                }
                return output;
            }
            if (raw is List<Dictionary<string, object>>)
                return (List<Dictionary<string, object>>)raw;
            throw new BridgeException(code, key + " must be an array", 400);
        }

        private static string GetString(Dictionary<string, object> data, string key)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return "";
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing or null gives 0. Other values go through invariant-culture conversion, so a
        /// string such as "1.5" parses and a non-numeric string throws.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> data, string key)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return 0;
            return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Falls back to the origin pair [0, 0] when the key is missing or null, when the value is
        /// not a recognized list type, or when the list is empty.
        /// </summary>
        private static List<double> GetNumberList(Dictionary<string, object> data, string key)
        {
            object raw;
            if (!data.TryGetValue(key, out raw) || raw == null)
                return new List<double> { 0, 0 };
            var values = ToNumberList(raw);
            return values.Count > 0 ? values : new List<double> { 0, 0 };
        }

        /// <summary>
        /// Each element is converted with the invariant culture, so one non-numeric element makes
        /// the whole conversion throw.
        /// </summary>
        private static List<double> ToNumberList(object value)
        {
            if (value is object[])
                return ((object[])value).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToList();
            if (value is List<object>)
                return ((List<object>)value).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToList();
            return new List<double>();
        }

        private static List<object> Point(double x, double y)
        {
            return new List<object> { Round(x), Round(y) };
        }

        /// <summary>
        /// Rounds to six decimals and snaps anything below 1e-6 in magnitude to 0, which also
        /// removes negative zero. For example, -0.0000004 rounds to -0 and is emitted as 0.
        /// </summary>
        private static double Round(double value)
        {
            var rounded = Math.Round(value, 6);
            return Math.Abs(rounded) < 0.000001 ? 0 : rounded;
        }

        /// <summary>
        /// Lazily yields entities opened read-only through the caller's transaction, so the
        /// sequence must be fully consumed before that transaction ends. Objects that are not
        /// entities are skipped.
        /// </summary>
        private static IEnumerable<Entity> ModelSpaceEntities(Database db, Transaction tr)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var record = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            using (var iterator = record.GetEnumerator())
            {
                while (iterator.MoveNext())
                {
                    var id = iterator.Current;
                    var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity != null) yield return entity;
                }
            }
        }
    }

    internal sealed class HttpRequest
    {
        public string Method;
        public string Path;
        public string Body;
        public string Origin;
    }

    internal sealed class BridgeException : Exception
    {
        /// <summary>
        /// Code is a machine-readable error tag, and status is the response status the throw sites
        /// pass, such as 400. Detail carries optional extra data.
        /// </summary>
        public BridgeException(string code, string message, int status, object detail = null)
            : base(message)
        {
            Code = code;
            Status = status;
            Detail = detail;
        }

        public BridgeException(string code, string message, System.Net.HttpStatusCode status, object detail = null)
            : this(code, message, (int)status, detail)
        {
        }

        public string Code { get; private set; }
        public int Status { get; private set; }
        public object Detail { get; private set; }
    }

    internal sealed class Bounds
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;

        public static Bounds FromContour(ExportContour contour)
        {
            return new Bounds
            {
                MinX = contour.MinX,
                MinY = contour.MinY,
                MaxX = contour.MaxX,
                MaxY = contour.MaxY
            };
        }

        /// <summary>
        /// The comparisons are inclusive, so boxes that only share an edge count as intersecting.
        /// For example, one box ending at x = 10 meets another starting at x = 10. A null box never
        /// intersects.
        /// </summary>
        public bool Intersects(Bounds other)
        {
            if (other == null) return false;
            return !(other.MaxX < MinX || other.MinX > MaxX || other.MaxY < MinY || other.MinY > MaxY);
        }

        /// <summary>
        /// Grows each side by margin, so the box widens by twice the margin. A negative margin
        /// shrinks it instead.
        /// </summary>
        public Bounds Expanded(double margin)
        {
            return new Bounds { MinX = MinX - margin, MinY = MinY - margin, MaxX = MaxX + margin, MaxY = MaxY + margin };
        }
    }

    internal sealed class ContourRecord
    {
        public ContourRecord(ExportContour contour, Dictionary<string, string> tag)
        {
            Contour = contour;
            // A null tag becomes an empty dictionary, so readers of Tag never see null.
            Tag = tag ?? new Dictionary<string, string>();
        }

        public ExportContour Contour { get; private set; }
        public Dictionary<string, string> Tag { get; private set; }
    }

    internal sealed class ContourGroupCandidate
    {
        public ContourGroupCandidate(ExportContour contour)
        {
            Contour = contour;
            Bounds = Bounds.FromContour(contour);
            // The score is the bounding-box area, not the enclosed area. InnerOf stays null until
            // something assigns it.
            Score = contour.Area;
        }

        public ExportContour Contour { get; private set; }
        public Bounds Bounds { get; private set; }
        public double Score { get; private set; }
        public int? InnerOf { get; set; }
    }

    internal sealed class ExportContour
    {
        private readonly List<Dictionary<string, object>> _segments;

        /// <summary>
        /// Each segment must have "type". Circles need "center" and "radius", and other segments
        /// need "start" and "end", otherwise the indexer throws. An arc with an "angle" adds the
        /// points where it is furthest left, right, down or up, so a semicircle from (0, 0) to
        /// (10, 0) with angle 180 reaches down to (5, -5). For example, a circle at (5, 5) with
        /// radius 2 adds (3, 3) and (7, 7), giving an area of 16.
        /// </summary>
        public ExportContour(List<Dictionary<string, object>> segments)
        {
            _segments = segments;
            var points = new List<double[]>();
            foreach (var segment in segments)
            {
                var type = Convert.ToString(segment["type"], CultureInfo.InvariantCulture);
                if (type == "circle")
                {
                    var center = ReadPoint(segment["center"]);
                    var radius = Convert.ToDouble(segment["radius"], CultureInfo.InvariantCulture);
                    var x = center[0];
                    var y = center[1];
                    points.Add(new[] { x - radius, y - radius });
                    points.Add(new[] { x + radius, y + radius });
                }
                else
                {
                    AddPoint(points, segment, "start");
                    AddPoint(points, segment, "end");
                    if (type == "arc" && segment.ContainsKey("angle")) AddArcExtremes(points, segment);
                    else if (segment.ContainsKey("center")) AddPoint(points, segment, "center");
                }
            }
            // With no segments the list of points is empty and Min throws, so the constructor
            // needs at least one segment.
            MinX = points.Min(p => p[0]);
            MinY = points.Min(p => p[1]);
            MaxX = points.Max(p => p[0]);
            MaxY = points.Max(p => p[1]);
            Area = Math.Abs((MaxX - MinX) * (MaxY - MinY));
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public double Area { get; private set; }

        /// <summary>
        /// Returns coordinates relative to the given origin and always marks the contour closed.
        /// Each segment is shallow-copied and its point entries are replaced, not mutated, so the
        /// stored segments keep their original coordinates.
        /// </summary>
        public Dictionary<string, object> ToJson(double originX, double originY)
        {
            var segments = new List<Dictionary<string, object>>();
            foreach (var segment in _segments)
            {
                var copy = new Dictionary<string, object>(segment);
                OffsetPoint(copy, "start", originX, originY);
                OffsetPoint(copy, "end", originX, originY);
                OffsetPoint(copy, "center", originX, originY);
                segments.Add(copy);
            }
            return new Dictionary<string, object> { { "closed", true }, { "segments", segments } };
        }

        /// <summary>
        /// A point with fewer than two numbers throws here when its coordinates are indexed, unlike
        /// OffsetPoint, which skips such points.
        /// </summary>
        private static void AddPoint(List<double[]> points, Dictionary<string, object> segment, string key)
        {
            var values = ReadPoint(segment[key]);
            points.Add(new[] { values[0], values[1] });
        }

        /// <summary>
        /// The sweep runs from start by the signed angle in degrees, counterclockwise when
        /// positive. Without a center, ArcCenterFromBulge finds it from the chord and the sweep.
        /// </summary>
        private static void AddArcExtremes(List<double[]> points, Dictionary<string, object> segment)
        {
            var sweep = Convert.ToDouble(segment["angle"], CultureInfo.InvariantCulture) * Math.PI / 180.0;
            if (sweep == 0) return;
            var start = ReadPoint(segment["start"]);
            var end = ReadPoint(segment["end"]);
            var from = new Point2d(start[0], start[1]);
            var to = new Point2d(end[0], end[1]);
            var center = from;
            if (segment.ContainsKey("center"))
            {
                var given = ReadPoint(segment["center"]);
                center = new Point2d(given[0], given[1]);
            }
            else if (from.GetDistanceTo(to) > 0)
            {
                center = BridgeHttpServer.ArcCenterFromBulge(from, to, Math.Tan(sweep / 4));
            }
            var radius = from.GetDistanceTo(center);
            var startAngle = Math.Atan2(from.Y - center.Y, from.X - center.X);
            for (var quarter = 0; quarter < 4; quarter++)
            {
                var direction = quarter * Math.PI / 2;
                var turn = ((direction - startAngle) * Math.Sign(sweep) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (turn <= Math.Abs(sweep)) points.Add(new[] { center.X + radius * Math.Cos(direction), center.Y + radius * Math.Sin(direction) });
            }
        }

        /// <summary>
        /// Subtracts the origin. For example, a start of [110, 55] with origin (100, 50) becomes
        /// [10, 5].
        /// </summary>
        private static void OffsetPoint(Dictionary<string, object> segment, string key, double originX, double originY)
        {
            object raw;
            if (!segment.TryGetValue(key, out raw)) return;
            var values = ReadPoint(raw);
            if (values.Count < 2) return;
            var x = values[0] - originX;
            var y = values[1] - originY;
            segment[key] = new List<object> { Round(x), Round(y) };
        }

        private static List<double> ReadPoint(object raw)
        {
            if (raw is object[])
                return ((object[])raw).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToList();
            if (raw is List<object>)
                return ((List<object>)raw).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToList();
            return new List<double>();
        }

        private static double Round(double value)
        {
            var rounded = Math.Round(value, 6);
            return Math.Abs(rounded) < 0.000001 ? 0 : rounded;
        }
    }
}
