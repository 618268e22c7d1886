/*
 * Finds and erases a board's or a session's tagged entities and reads their XData tags, reads
 * HTTP requests and writes JSON and HTML replies, builds board payloads from contour records with
 * duplicates dropped, derives the contour signatures that serve as hashes, and validates incoming
 * board payloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        /// <summary>
        /// Tests each model-space entity with TagMatches, so schema, boardId and faceBoardId must
        /// all be present and equal, and sessionId must also match only when it is non-empty. Ids
        /// are collected in a read-only first pass and erased in a second pass, so model space is
        /// not changed while it is being enumerated. The return value is the number of matched ids,
        /// counted before any is reopened.
        /// </summary>
        private static int EraseTaggedEntities(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            string boardId,
            string faceBoardId,
            string sessionId)
        {
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var toDelete = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                // Objects in model space that are not entities are skipped rather than failing the
                // cast.
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity == null) continue;
                var xdata = GetXData(entity);
                if (TagMatches(xdata, boardId, faceBoardId, sessionId))
                {
                    toDelete.Add(id);
                }
            }
            foreach (var id in toDelete)
            {
                // Each matched id is reopened for write only now, because the first pass opened it
                // for read.
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity != null) entity.Erase();
            }
            return toDelete.Count;
        }

        /// <summary>
        /// Ignores sessionId, so it erases a board's tagged entities from every session. Unlike
        /// TagMatches, a missing boardId or faceBoardId key is read as the empty string. For
        /// example, faceBoardId "" matches an entity tagged boardId=12 that has no faceBoardId key.
        /// A null argument never matches, because the values it is compared with are never null.
        /// </summary>
        private static int EraseBoardEntities(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            string boardId,
            string faceBoardId)
        {
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var toDelete = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity == null) continue;
                var xdata = GetXData(entity);
                // Entities without the current schema tag are left alone, even if their other keys
                // would match.
                if (!xdata.ContainsKey("schema") || xdata["schema"] != Schema)
                    continue;
                var entityBoardId = xdata.ContainsKey("boardId") ? xdata["boardId"] : "";
                var entityFaceBoardId = xdata.ContainsKey("faceBoardId") ? xdata["faceBoardId"] : "";
                if (entityBoardId == boardId && entityFaceBoardId == faceBoardId)
                {
                    toDelete.Add(id);
                }
            }
            foreach (var id in toDelete)
            {
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity != null) entity.Erase();
            }
            return toDelete.Count;
        }

        /// <summary>
        /// Erases every entity of the current schema whose sessionId matches, across all boards. A
        /// null or empty sessionId returns 0 without opening model space, so it can never match
        /// untagged or unscoped entities.
        /// </summary>
        private static int EraseTaggedEntitiesBySession(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return 0;
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var toDelete = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity == null) continue;
                var xdata = GetXData(entity);
                if (xdata.ContainsKey("schema") && xdata["schema"] == Schema
                    && xdata.ContainsKey("sessionId") && xdata["sessionId"] == sessionId)
                {
                    toDelete.Add(id);
                }
            }
            foreach (var id in toDelete)
            {
                var entity = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity != null) entity.Erase();
            }
            return toDelete.Count;
        }

        /// <summary>
        /// Comparisons use C# string equality, which is ordinal and case-sensitive. Each of schema,
        /// boardId and faceBoardId must be present as a key. An empty sessionId accepts entities
        /// from any session, including entities with no sessionId key.
        /// </summary>
        private static bool TagMatches(Dictionary<string, string> xdata, string boardId, string faceBoardId, string sessionId)
        {
            if (!xdata.ContainsKey("schema") || xdata["schema"] != Schema) return false;
            if (!xdata.ContainsKey("boardId") || xdata["boardId"] != boardId) return false;
            if (!xdata.ContainsKey("faceBoardId") || xdata["faceBoardId"] != faceBoardId) return false;
            if (!string.IsNullOrEmpty(sessionId))
            {
                if (!xdata.ContainsKey("sessionId") || xdata["sessionId"] != sessionId) return false;
            }
            return true;
        }

        /// <summary>
        /// Narrows TagMatches to entities whose role is "outer" or WorkareaRole. An entity with no
        /// role key is tested as the empty string.
        /// </summary>
        private static bool ScopeTagMatches(Dictionary<string, string> xdata, string boardId, string faceBoardId, string sessionId)
        {
            if (!TagMatches(xdata, boardId, faceBoardId, sessionId)) return false;
            string role = xdata.ContainsKey("role") ? xdata["role"] : "";
            return role == "outer" || role == WorkareaRole;
        }

        /// <summary>
        /// Reads the XDataApp entries and falls back to LegacyXDataApp only when none of them
        /// parsed, including when XDataApp data exists but holds no key=value strings. The two sets
        /// are never merged.
        /// </summary>
        private static Dictionary<string, string> GetXData(Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            var result = ReadXData(entity, XDataApp);
            if (result.Count == 0) result = ReadXData(entity, LegacyXDataApp);
            return result;
        }

        /// <summary>
        /// Keeps only ASCII-string XData values of the form key=value and splits each at the first
        /// '='. For example, "boardId=12" gives boardId → "12", and "note=a=b" gives note → "a=b".
        /// Entries without '=' or starting with '=' are dropped, and a repeated key keeps its last
        /// value. Returns an empty dictionary when the entity has no XData for appName.
        /// </summary>
        private static Dictionary<string, string> ReadXData(Autodesk.AutoCAD.DatabaseServices.Entity entity, string appName)
        {
            var result = new Dictionary<string, string>();
            var buf = entity.GetXDataForApplication(appName);
            if (buf == null) return result;
            foreach (var value in buf.AsArray())
            {
                if (value.TypeCode == (int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataAsciiString && value.Value != null)
                {
                    var text = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                    var idx = text.IndexOf('=');
                    if (idx > 0)
                    {
                        result[text.Substring(0, idx)] = text.Substring(idx + 1);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the header one byte at a time, so no body bytes are taken into the header buffer
        /// and the body loop starts exactly at the body. The loop stops at the blank line or after
        /// 65536 bytes, then parses whatever it has. Returns null when the stream ends before the
        /// header is complete or the request line has fewer than two parts.
        /// </summary>
        private HttpRequest ReadRequest(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var one = new byte[1];
            while (buffer.Count < 65536)
            {
                var read = stream.Read(one, 0, 1);
                if (read <= 0) return null;
                buffer.Add(one[0]);
                var count = buffer.Count;
                // Matches the CRLF CRLF sequence that ends the header block.
                if (count >= 4 && buffer[count - 4] == '\r' && buffer[count - 3] == '\n' && buffer[count - 2] == '\r' && buffer[count - 1] == '\n')
                {
                    break;
                }
            }
            var raw = Encoding.UTF8.GetString(buffer.ToArray());
            // For "POST /board?x=1 HTTP/1.1" the request line splits into the method "POST" and
            // the target "/board?x=1".
            var lines = raw.Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 2) return null;
            var contentLength = 0;
            string origin = null;
            // The scan includes the request line and the blank lines, but those are skipped
            // because they have no colon at a positive index. Header names are matched
            // case-insensitively, and a repeated header keeps its last value.
            foreach (var line in lines)
            {
                var sep = line.IndexOf(':');
                if (sep <= 0) continue;
                var key = line.Substring(0, sep).Trim();
                var value = line.Substring(sep + 1).Trim();
                if (key.Equals("Content-Length", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A Content-Length that does not parse leaves contentLength at 0, so no body
                    // is read.
                    int.TryParse(value, out contentLength);
                }
                else if (key.Equals("Origin", System.StringComparison.OrdinalIgnoreCase))
                {
                    origin = value;
                }
            }
            if (contentLength < 0) contentLength = 0;
            string bodyText;
            using (var body = new MemoryStream())
            {
                var chunk = new byte[8192];
                // Reads in chunks of up to 8192 bytes until Content-Length is reached. If the
                // connection ends early, the shorter body is kept without error.
                while (body.Length < contentLength)
                {
                    var toRead = (int)Math.Min(chunk.Length, contentLength - body.Length);
                    var read = stream.Read(chunk, 0, toRead);
                    if (read <= 0) break;
                    body.Write(chunk, 0, read);
                }
                // GetBuffer may be longer than the data written, so only body.Length bytes are
                // decoded.
                bodyText = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
            }
            // The method is upper-cased and the query string is removed from the path.
            return new HttpRequest
            {
                Method = first[0].ToUpperInvariant(),
                Path = first[1].Split('?')[0],
                Body = bodyText,
                Origin = origin
            };
        }

        /// <summary>
        /// True for a page served from this machine, such as http://localhost:5173; false for any
        /// other site and for the "null" origin of sandboxed frames and local files.
        /// </summary>
        private static bool IsLoopbackOrigin(string origin)
        {
            Uri uri;
            // Uri.TryCreate returns false for a null origin, so a request without an Origin header
            // is not treated as loopback.
            return Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback;
        }

        /// <summary>
        /// A 204 reply has an empty body and Content-Length 0. Any status other than 200 or 204,
        /// such as 400, gets the reason text "Error". Content-Length counts UTF-8 bytes, not
        /// characters, so a CJK character adds 3. Every reply allows any origin through CORS and
        /// closes the connection after it is sent.
        /// </summary>
        private void WriteJson(NetworkStream stream, int status, object payload)
        {
            var body = status == 204 ? "" : _serializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(body);
            var statusText = status == 200 ? "OK" : status == 204 ? "No Content" : "Error";
            var header =
                "HTTP/1.1 " + status + " " + statusText + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Content-Length: " + bytes.Length + "\r\n" +
                "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            if (bytes.Length > 0) stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends HTML with the same CORS and Connection: close headers as WriteJson. A null body is
        /// sent as an empty body, and every status except 200 is labelled "Error".
        /// </summary>
        private static void WriteHtml(NetworkStream stream, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            var statusText = status == 200 ? "OK" : "Error";
            var header =
                "HTTP/1.1 " + status + " " + statusText + "\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Content-Length: " + bytes.Length + "\r\n" +
                "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            if (bytes.Length > 0) stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns a fixed page whose script fetches /health when the page loads and when Refresh
        /// is pressed. It shows the returned JSON and sets the status line from data.ok, or reports
        /// that the bridge is unreachable if the fetch or JSON parse fails.
        /// </summary>
        private string StatusPageHtml()
        {
            return @"<!doctype html>
<html lang=""zh-CN"">
<head>
  <meta charset=""utf-8"">
  <meta name=""viewport"" content=""width=device-width,initial-scale=1"">
  <title>CAD Native Bridge</title>
  <style>
    body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#1f2937;background:#f7f8fa}
    main{max-width:760px;margin:0 auto;background:#fff;border:1px solid #d8dee8;border-radius:8px;padding:24px}
    h1{font-size:22px;margin:0 0 16px}
    .status{font-weight:600;margin:12px 0}
    pre{background:#111827;color:#e5e7eb;padding:16px;border-radius:6px;overflow:auto}
    button{height:34px;padding:0 14px;border:1px solid #9ca3af;border-radius:6px;background:#fff;cursor:pointer}
  </style>
</head>
<body>
  <main>
    <h1>CAD Native Bridge</h1>
    <button id=""refresh"">Refresh</button>
    <div class=""status"" id=""status"">Checking...</div>
    <pre id=""output"">{}</pre>
  </main>
  <script>
    async function refresh(){
      const status=document.getElementById('status');
      const output=document.getElementById('output');
      status.textContent='Checking...';
      try{
        const res=await fetch('/health');
        const data=await res.json();
        output.textContent=JSON.stringify(data,null,2);
        status.textContent=data.ok?'Connected to AutoCAD':'Bridge returned an error';
      }catch(error){
        output.textContent=String(error&&error.message||error);
        status.textContent='Bridge is not reachable';
      }
    }
    document.getElementById('refresh').onclick=refresh;
    refresh();
  </script>
</body>
</html>";
        }

        /// <summary>
        /// A null, empty or whitespace body is parsed as "{}", which gives an empty dictionary. A
        /// parse error becomes a 400 BAD_JSON with the parser message as detail. Valid JSON that is
        /// an array or a scalar is also rejected with BAD_JSON.
        /// </summary>
        private Dictionary<string, object> ParseJsonObject(string body)
        {
            object value;
            try
            {
                value = _serializer.DeserializeObject(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (System.Exception ex)
            {
                throw new BridgeException("BAD_JSON", "请求体不是合法 JSON", 400, ex.Message);
            }
            var result = value as Dictionary<string, object>;
            if (result == null) throw new BridgeException("BAD_JSON", "请求体不是 JSON 对象", 400, null);
            return result;
        }

        /// <summary>
        /// Sets "ok" on the caller's dictionary itself and returns that same instance, overwriting
        /// any existing "ok".
        /// </summary>
        private static Dictionary<string, object> Ok(Dictionary<string, object> data)
        {
            data["ok"] = true;
            return data;
        }
        /// <summary>
        /// The "detail" key is present only when detail is non-null.
        /// </summary>
        private static Dictionary<string, object> Error(string code, string message, object detail)
        {
            var error = new Dictionary<string, object>
            {
                { "ok", false },
                { "code", code },
                { "message", message }
            };
            if (detail != null) error["detail"] = detail;
            return error;
        }

        /// <summary>
        /// Each contour is wrapped with an empty tag, so no record can claim role "outer". The
        /// largest-area contour then becomes the outer contour, ids come only from the arguments,
        /// and the session id takes its fixed default.
        /// </summary>
        private static Dictionary<string, object> BuildPayloadFromContours(
            string boardId,
            string faceBoardId,
            List<ExportContour> contours,
            string source,
            List<string> ignored = null)
        {
            if (contours == null || contours.Count == 0)
                throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", 400, ignored);
            return BuildPayloadFromContourRecords(boardId, faceBoardId, contours.Select(contour => new ContourRecord(contour, new Dictionary<string, string>())).ToList(), source, ignored);
        }

        /// <summary>
        /// Removes duplicates first, with each one noted in ignored. Then it picks the first record
        /// tagged role "outer", or else the record with the largest area; the sort is stable, so
        /// ties go to the earlier record. The payload's width and depth come from the outer
        /// record's bounds. For example, X 100..700 and Y 50..450 give width 600 and depth 400.
        /// </summary>
        private static Dictionary<string, object> BuildPayloadFromContourRecords(
            string boardId,
            string faceBoardId,
            List<ContourRecord> records,
            string source,
            List<string> ignored = null)
        {
            if (records == null || records.Count == 0)
                throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", 400, ignored);
            records = DeduplicateContourRecords(records, ignored);
            if (records.Count == 0)
                throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", 400, ignored);
            var outerRecord = records.FirstOrDefault(item => item.Tag.ContainsKey("role") && item.Tag["role"] == "outer")
                ?? records.OrderByDescending(item => item.Contour.Area).First();
            // A tag's boardId or faceBoardId is used only when the caller passed null or empty, so
            // an explicit argument always takes precedence over the tag.
            var resolvedBoardId = string.IsNullOrEmpty(boardId) && outerRecord.Tag.ContainsKey("boardId") ? outerRecord.Tag["boardId"] : boardId;
            var resolvedFaceBoardId = string.IsNullOrEmpty(faceBoardId) && outerRecord.Tag.ContainsKey("faceBoardId") ? outerRecord.Tag["faceBoardId"] : faceBoardId;
            var sessionId = outerRecord.Tag.ContainsKey("sessionId") ? outerRecord.Tag["sessionId"] : "quadano-board-poc";
            var outer = outerRecord.Contour;
            var minX = outer.MinX;
            var minY = outer.MinY;
            // The outer record is left out by reference, not by content. Every other record
            // becomes an inner contour written with the outer record's minimum corner as the
            // origin.
            var inners = records
                .Where(item => !object.ReferenceEquals(item, outerRecord))
                .Select(item => item.Contour.ToJson(minX, minY))
                .ToList();
            var data = new Dictionary<string, object>
            {
                { "schema", Schema },
                { "source", source },
                { "units", "mm" },
                { "width", Round(outer.MaxX - outer.MinX) },
                { "depth", Round(outer.MaxY - outer.MinY) },
                { "outer", outer.ToJson(minX, minY) },
                { "inners", inners },
                { "meta", new Dictionary<string, object>
                {
                    { "sessionId", sessionId },
                    { "version", 1 },
                    { "ignoredErrors", ignored ?? new List<string>() }
                } }
            };
            // An empty id becomes JSON null, and a numeric id becomes a number through
            // CoerceJsonId.
            data["boardId"] = !string.IsNullOrEmpty(resolvedBoardId) ? CoerceJsonId(resolvedBoardId) : null;
            data["faceBoardId"] = !string.IsNullOrEmpty(resolvedFaceBoardId) ? CoerceJsonId(resolvedFaceBoardId) : null;
            return data;
        }

        /// <summary>
        /// Keeps the first record for each signature and preserves the input order. Each later
        /// duplicate is dropped, and one note is appended to ignored when that list is given.
        /// Signatures compare segments in order, so the same loop written from a different starting
        /// segment is not a duplicate.
        /// </summary>
        private static List<ContourRecord> DeduplicateContourRecords(List<ContourRecord> records, List<string> ignored)
        {
            var output = new List<ContourRecord>();
            var seen = new HashSet<string>();
            foreach (var record in records)
            {
                var signature = ExportContourSignature(record.Contour);
                if (seen.Contains(signature))
                {
                    if (ignored != null) ignored.Add("Skipped duplicate contour");
                    continue;
                }
                seen.Add(signature);
                output.Add(record);
            }
            return output;
        }

        /// <summary>
        /// Applies the record deduplication to bare contours by wrapping each with an empty tag and
        /// then unwrapping the results.
        /// </summary>
        private static List<ExportContour> DeduplicateContours(List<ExportContour> contours, List<string> ignored)
        {
            return DeduplicateContourRecords(
                    contours.Select(contour => new ContourRecord(contour, new Dictionary<string, string>())).ToList(),
                    ignored)
                .Select(record => record.Contour)
                .ToList();
        }

        /// <summary>
        /// Uses only the segment digests of ToJson(0, 0), labelled contour[i]. Unlike
        /// ContourSignature, it has no width or depth parts, so the two kinds of signature never
        /// compare equal.
        /// </summary>
        private static string ExportContourSignature(ExportContour contour)
        {
            var parts = new List<string>();
            AppendContourSignature(parts, contour.ToJson(0, 0), "contour");
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Turns integer strings into numbers so ids serialize as JSON numbers.
        /// NumberStyles.Integer accepts surrounding whitespace and a sign, so " 12 " gives 12, "-5"
        /// gives -5 and "007" gives 7. "9000000000" overflows int and becomes a long, and "A-3"
        /// stays a string.
        /// </summary>
        private static object CoerceJsonId(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            int intValue;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)) return intValue;
            long longValue;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue)) return longValue;
            return value;
        }

        /// <summary>
        /// Builds the signature as "w=…;d=…" followed by outer[i] digests and then inner0[i],
        /// inner1[i] and so on. Numbers use at most three decimals, so 12.3456 becomes "12.346" and
        /// 600 becomes "600". Values that round to the same text give the same signature.
        /// </summary>
        private static string ContourSignature(Dictionary<string, object> payload)
        {
            var parts = new List<string>();
            parts.Add("w=" + GetDouble(payload, "width").ToString("0.###", CultureInfo.InvariantCulture));
            parts.Add("d=" + GetDouble(payload, "depth").ToString("0.###", CultureInfo.InvariantCulture));
            AppendContourSignature(parts, GetObject(payload, "outer"), "outer");
            var index = 0;
            foreach (var inner in GetObjectList(payload, "inners"))
            {
                AppendContourSignature(parts, inner, "inner" + index);
                index++;
            }
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Adds one label[index]=digest part per segment. A contour with no segments adds nothing.
        /// </summary>
        private static void AppendContourSignature(List<string> parts, Dictionary<string, object> contour, string label)
        {
            var index = 0;
            foreach (var segment in GetObjectList(contour, "segments"))
            {
                parts.Add(label + "[" + index + "]=" + SegmentDigest(segment));
                index++;
            }
        }

        /// <summary>
        /// A circle is identified only by its center and radius. Other types, including ones
        /// ValidateContour would reject, use type|start&gt;end. The center and angle are appended
        /// when present, so arcs with the same endpoints but different sweeps give different
        /// digests.
        /// </summary>
        private static string SegmentDigest(Dictionary<string, object> segment)
        {
            var type = GetString(segment, "type");
            if (type == "circle")
            {
                return "circle|" + PointKey(GetNumberList(segment, "center")) +
                    "|r=" + GetDouble(segment, "radius").ToString("0.###", CultureInfo.InvariantCulture);
            }
            var digest = type + "|" + PointKey(GetNumberList(segment, "start")) + ">" + PointKey(GetNumberList(segment, "end"));
            if (segment.ContainsKey("center"))
            {
                digest += "|c=" + PointKey(GetNumberList(segment, "center"));
            }
            if (segment.ContainsKey("angle"))
            {
                digest += "|a=" + GetDouble(segment, "angle").ToString("0.###", CultureInfo.InvariantCulture);
            }
            return digest;
        }

        /// <summary>
        /// Checks the batch schema and units, then runs ValidatePayload on each board
        /// NormalizeBatchBoards returns. Each board must therefore carry the single-board schema
        /// and "mm" itself. The first invalid board stops validation with its exception.
        /// </summary>
        private static void ValidateBatchPayload(Dictionary<string, object> payload)
        {
            if (GetString(payload, "schema") != BatchSchema)
                throw new BridgeException("INVALID_SCHEMA", "schema must be wh.board-batch.v1", 400, null);
            if (GetString(payload, "units") != "mm")
                throw new BridgeException("INVALID_UNITS", "units must be mm", 400, null);
            foreach (var board in NormalizeBatchBoards(payload))
            {
                ValidatePayload(board);
            }
        }

        /// <summary>
        /// An outer contour with at least one segment is required before ValidateContour runs, so a
        /// missing or empty outer reports "missing outer contour". Inner contours are checked in
        /// order and named by position, for example "inners[2]".
        /// </summary>
        private static void ValidatePayload(Dictionary<string, object> payload)
        {
            if (GetString(payload, "schema") != Schema)
                throw new BridgeException("INVALID_SCHEMA", "schema must be wh.board-contour.v1", 400, null);
            if (GetString(payload, "units") != "mm")
                throw new BridgeException("INVALID_UNITS", "units must be mm", 400, null);
            if (!payload.ContainsKey("outer") || GetObjectList(GetObject(payload, "outer"), "segments").Count == 0)
                throw new BridgeException("INVALID_CONTOUR", "missing outer contour", 400, null);
            ValidateContour(GetObject(payload, "outer"), "outer");
            var index = 0;
            foreach (var inner in GetObjectList(payload, "inners"))
            {
                ValidateContour(inner, "inners[" + index + "]");
                index++;
            }
        }

        /// <summary>
        /// The contour's "closed" value must be present, non-null and convert to true. Each segment
        /// must have the keys its type needs: line needs start and end, arc needs start, end and
        /// angle, and circle needs center and radius. Any other type throws UNSUPPORTED_ENTITY.
        /// </summary>
        private static void ValidateContour(Dictionary<string, object> contour, string name)
        {
            object closedValue;
            if (!contour.TryGetValue("closed", out closedValue) || closedValue == null || !Convert.ToBoolean(closedValue, CultureInfo.InvariantCulture))
                throw new BridgeException("INVALID_CONTOUR", name + " must be closed=true", 400, null);
            var segments = GetObjectList(contour, "segments");
            if (segments.Count == 0)
                throw new BridgeException("INVALID_CONTOUR", name + " has no segments", 400, null);
            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                var type = GetString(seg, "type");
                if (type == "line")
                {
                    RequireSegmentPoint(seg, "start", name, i);
                    RequireSegmentPoint(seg, "end", name, i);
                }
                else if (type == "arc")
                {
                    RequireSegmentPoint(seg, "start", name, i);
                    RequireSegmentPoint(seg, "end", name, i);
                    RequireSegmentKey(seg, "angle", name, i);
                }
                else if (type == "circle")
                {
                    RequireSegmentPoint(seg, "center", name, i);
                    RequireSegmentKey(seg, "radius", name, i);
                }
                else
                {
                    throw new BridgeException("UNSUPPORTED_ENTITY", name + "[" + i + "] unsupported " + type, 400, null);
                }
            }
            // A contour made of a single circle is closed by itself, so the continuity check is
            // skipped for it.
            if (segments.Count == 1 && GetString(segments[0], "type") == "circle") return;
            // Each segment's end is compared with the next segment's start, and the last segment
            // wraps to the first. With three segments the pairs are 0→1, 1→2 and 2→0. The error
            // message counts from 1, so a failure at i=2 reports "segment 3".
            for (var i = 0; i < segments.Count; i++)
            {
                var a = SegmentEnd(segments[i]);
                var b = SegmentStart(segments[(i + 1) % segments.Count]);
                if (!NearlySame(a, b))
                    throw new BridgeException("INVALID_CONTOUR", name + " segment " + (i + 1) + " is not continuous with next segment", 400, null);
            }
        }

        /// <summary>
        /// The error names the contour and the segment index, for example "outer[3] missing angle".
        /// </summary>
        private static void RequireSegmentKey(Dictionary<string, object> segment, string key, string name, int index)
        {
            object value;
            if (!segment.TryGetValue(key, out value) || value == null)
                throw new BridgeException("INVALID_CONTOUR", name + "[" + index + "] missing " + key, 400, null);
        }

        /// <summary>
        /// The point needs at least two numbers. Extra values, such as a Z coordinate, are accepted
        /// and ignored later.
        /// </summary>
        private static void RequireSegmentPoint(Dictionary<string, object> segment, string key, string name, int index)
        {
            RequireSegmentKey(segment, key, name, index);
            var point = ToNumberList(segment[key]);
            if (point.Count < 2)
                throw new BridgeException("INVALID_CONTOUR", name + "[" + index + "] invalid " + key, 400, null);
        }

        /// <summary>
        /// A circle is given the start point (center X + radius, center Y), so center (10, 5) with
        /// radius 2 starts at (12, 5). SegmentEnd returns the same point, so a circle joins the
        /// contour at that point.
        /// </summary>
        private static List<double> SegmentStart(Dictionary<string, object> segment)
        {
            if (GetString(segment, "type") == "circle")
            {
                var center = GetNumberList(segment, "center");
                return new List<double> { center[0] + GetDouble(segment, "radius"), center[1] };
            }
            return GetNumberList(segment, "start");
        }

        private static List<double> SegmentEnd(Dictionary<string, object> segment)
        {
            if (GetString(segment, "type") == "circle")
            {
                var center = GetNumberList(segment, "center");
                return new List<double> { center[0] + GetDouble(segment, "radius"), center[1] };
            }
            return GetNumberList(segment, "end");
        }

        /// <summary>
        /// Compares only X and Y and accepts a Euclidean distance of up to 0.001 in the payload's
        /// units. For example, (0, 0) and (0.0003, 0.0004) are 0.0005 apart and count as the same
        /// point. A null point, or one with fewer than two values, never matches, so the continuity
        /// check fails for it.
        /// </summary>
        private static bool NearlySame(List<double> a, List<double> b)
        {
            if (a == null || b == null || a.Count < 2 || b.Count < 2) return false;
            var dx = a[0] - b[0];
            var dy = a[1] - b[1];
            return System.Math.Sqrt(dx * dx + dy * dy) <= 0.001;
        }
    }
}
