/*
 * Turns closed outlines in the open drawing into JSON-style payloads. ExportByTag scans model
 * space once per call: entities whose XData tag matches the board, face and session are read
 * first, and untagged geometry is admitted only inside a scope taken from a workarea entity, the
 * tagged outline or a cached scope. Results are cached per board face and session, and that cache
 * is replayed as a stale payload while no closed outline exists yet. BatchExportBySession and
 * ExportActiveDocumentSession run ExportByTag for each board of a session. The selection exporters
 * read the user's current selection instead of tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        /// <summary>
        /// Splits contours into faces, each an outer contour plus the contours nested in it.
        /// Candidates are sorted by descending Score, and InnerOf holds an index into that sorted
        /// list. A candidate becomes inner to the first higher-scoring candidate whose bounds hold
        /// its bounds centre, if its score is below 90% of that parent's. For example, with a
        /// parent scored 1000, a child scored 850 is nested, because 850 &lt; 900. A child scored
        /// 950 stays a face of its own.
        /// </summary>
        private static List<List<ExportContour>> GroupUntaggedContoursForBatch(List<ExportContour> contours)
        {
            var candidates = contours.Select(contour => new ContourGroupCandidate(contour)).OrderByDescending(item => item.Score).ToList();
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // j runs from the highest score down, so the parent found first is the largest
                // qualifying one.
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (i == j) continue;
                    var parent = candidates[j];
                    if (parent.Score <= candidate.Score) continue;
                    if (candidate.Score < parent.Score * 0.9 && BoundsCenterInside(candidate.Bounds, parent.Bounds))
                    {
                        candidate.InnerOf = j;
                        break;
                    }
                }
            }

            var faces = new List<List<ExportContour>>();
            // Only candidates with no parent start a face. A face collects only the candidates
            // whose InnerOf names this index directly.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].InnerOf != null) continue;
                var face = new List<ExportContour> { candidates[i].Contour };
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (candidates[j].InnerOf != null && candidates[j].InnerOf == i)
                    {
                        face.Add(candidates[j].Contour);
                    }
                }
                faces.Add(face);
            }
            return faces;
        }

        /// <summary>
        /// Tests only the centre of the inner box, so a contour that sticks out of the outer box
        /// still counts as inside. The edges are inclusive. For example, inner X 10..30 has centre
        /// 20, which lies within outer X 0..100.
        /// </summary>
        private static bool BoundsCenterInside(Bounds inner, Bounds outer)
        {
            if (inner == null || outer == null) return false;
            var x = (inner.MinX + inner.MaxX) / 2.0;
            var y = (inner.MinY + inner.MaxY) / 2.0;
            return x >= outer.MinX && x <= outer.MaxX && y >= outer.MinY && y <= outer.MaxY;
        }

        /// <summary>
        /// Stores a cloned snapshot under the key without a session, and also under the
        /// session-specific key when a session id exists. Both keys refer to the same snapshot.
        /// Entries for a payload without a boardId or faceBoardId are never written.
        /// </summary>
        private void CachePayload(Dictionary<string, object> payload, bool updateScope)
        {
            var boardId = GetString(payload, "boardId");
            var faceId = GetString(payload, "faceBoardId");
            var sessionId = PayloadSessionId(payload, null);
            if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(faceId)) return;
            var snapshot = CloneObject(payload);
            _lastPayloadByTag[TagKey(boardId, faceId, null)] = snapshot;
            if (!string.IsNullOrEmpty(sessionId))
            {
                _lastPayloadByTag[TagKey(boardId, faceId, sessionId)] = snapshot;
            }
            // The scope cache is refreshed only on request: a board write passes true, and the
            // exports pass false, so they change only the payload cache.
            if (!updateScope) return;
            try
            {
                var contour = ContourFromPayload(payload);
                var bounds = Bounds.FromContour(contour);
                _lastScopeByTag[TagKey(boardId, faceId, null)] = bounds;
                if (!string.IsNullOrEmpty(sessionId))
                {
                    _lastScopeByTag[TagKey(boardId, faceId, sessionId)] = bounds;
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up the session-specific entry first. It then falls back to the key without a
        /// session, which holds the latest payload stored under any session. A clone is returned,
        /// so callers can edit meta without changing the cache.
        /// </summary>
        private Dictionary<string, object> CachedPayload(string boardId, string faceId, string sessionId)
        {
            Dictionary<string, object> payload;
            if (!string.IsNullOrEmpty(sessionId) && _lastPayloadByTag.TryGetValue(TagKey(boardId, faceId, sessionId), out payload))
            {
                return CloneObject(payload);
            }
            if (_lastPayloadByTag.TryGetValue(TagKey(boardId, faceId, null), out payload))
            {
                return CloneObject(payload);
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup order as CachedPayload, but returns the stored Bounds instance
        /// itself.
        /// </summary>
        private Bounds CachedScopeBounds(string boardId, string faceId, string sessionId)
        {
            Bounds bounds;
            if (!string.IsNullOrEmpty(sessionId) && _lastScopeByTag.TryGetValue(TagKey(boardId, faceId, sessionId), out bounds))
            {
                return bounds;
            }
            if (_lastScopeByTag.TryGetValue(TagKey(boardId, faceId, null), out bounds))
            {
                return bounds;
            }
            return null;
        }

        /// <summary>
        /// Builds the reply used while the face has no readable closed outline. It replays the last
        /// cached payload marked as stale, with the current ignored messages in its meta.
        /// </summary>
        private Dictionary<string, object> StaleExportByTag(
            string boardId,
            string faceId,
            string sessionId,
            string message,
            List<string> ignored)
        {
            var cached = CachedPayload(boardId, faceId, sessionId);
            if (cached != null)
            {
                var meta = EnsureMeta(cached);
                meta["stale"] = true;
                meta["liveState"] = "waiting-for-closed-contour";
                meta["ignoredErrors"] = ignored;
                if (!string.IsNullOrEmpty(sessionId)) meta["sessionId"] = sessionId;
                return Ok(new Dictionary<string, object>
                {
                    { "message", message },
                    { "waiting", true },
                    { "stale", true },
                    { "payload", cached }
                });
            }
            // With nothing cached, the caller gets a null payload and receives the ignored
            // messages under detail instead.
            return Ok(new Dictionary<string, object>
            {
                { "message", message },
                { "waiting", true },
                { "stale", true },
                { "payload", null },
                { "detail", ignored }
            });
        }

        /// <summary>
        /// Builds "board:face", prefixed with "session:" when a session id is set. For example,
        /// board 12, face 3 and session s1 give "s1:12:3".
        /// </summary>
        private static string TagKey(string boardId, string faceId, string sessionId)
        {
            var boardFace = Convert.ToString(boardId, CultureInfo.InvariantCulture) + ":" + Convert.ToString(faceId, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(sessionId)) return sessionId + ":" + boardFace;
            return boardFace;
        }

        /// <summary>
        /// Runs one transaction over model space and reads everything it needs in that pass. Tagged
        /// entities are resolved first, so their outline can define the scope that untagged
        /// entities are then filtered against.
        /// </summary>
        private Dictionary<string, object> ExportByTag(Dictionary<string, object> payload)
        {
            var boardId = GetString(payload, "boardId");
            var faceId = GetString(payload, "faceBoardId");
            var sessionId = RequestSessionId(payload, null);
            // Prefers the document that FindDocumentForScope returns for this board, face and
            // session, and uses RequireDocument only when it returns null.
            var doc = FindDocumentForScope(boardId, faceId, sessionId) ?? RequireDocument();
            var contours = new List<ExportContour>();
            var records = new List<ContourRecord>();
            var ignored = new List<string>();
            var looseSegments = new List<Dictionary<string, object>>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                Bounds workareaBounds = null;
                var untaggedEntities = new List<Entity>();
                foreach (var entity in ModelSpaceEntities(doc.Database, tr))
                {
                    var tag = GetXData(entity);
                    // Tagged entities belonging to another board, face or session are dropped.
                    // Only entities with no tag at all are kept for the scope filter.
                    if (!TagMatches(tag, boardId, faceId, sessionId))
                    {
                        if (tag.Count == 0)
                        {
                            untaggedEntities.Add(entity);
                        }
                        continue;
                    }
                    var role = tag.ContainsKey("role") ? tag["role"] : "";
                    // A workarea entity supplies the scope and is not exported as geometry. If
                    // several workareas match, the last one read sets the scope.
                    if (role == WorkareaRole)
                    {
                        var workarea = ExportEntity(entity);
                        if (workarea != null) workareaBounds = Bounds.FromContour(workarea);
                        continue;
                    }
                    if (role == WorkareaRole || role == TempExplodeRole || role == "mark") continue;
                    // A closed contour is recorded with its tag. Otherwise the entity's open
                    // pieces go to the loose pool, and an entity that yields neither is reported
                    // in ignored.
                    var exported = ExportEntityContours(entity, 0);
                    if (exported.Count > 0)
                    {
                        foreach (var contour in exported)
                        {
                            contours.Add(contour);
                            records.Add(new ContourRecord(contour, tag));
                        }
                        continue;
                    }
                    var loose = EntityToLooseSegments(entity, 0);
                    if (loose.Count > 0) looseSegments.AddRange(loose);
                    else ignored.Add("暂不支持读取 " + entity.GetType().Name);
                }
                // The scope is fixed from the tagged records alone, before any untagged contour is
                // added, so untagged geometry cannot widen it.
                var scopeBounds = WorkareaOrExpandedScope(workareaBounds, records, CachedScopeBounds(boardId, faceId, sessionId), CachedPayload(boardId, faceId, sessionId));
                // When no scope can be found, all untagged entities are left out.
                if (scopeBounds != null)
                {
                    foreach (var entity in untaggedEntities)
                    {
                        var exported = ExportEntityContours(entity, 0);
                        if (exported.Count > 0)
                        {
                            foreach (var contour in exported)
                            {
                                var bounds = Bounds.FromContour(contour);
                                if (!scopeBounds.Intersects(bounds))
                                {
                                    ignored.Add("跳过工作区外轮廓");
                                    continue;
                                }
                                contours.Add(contour);
                                records.Add(new ContourRecord(contour, new Dictionary<string, string>()));
                            }
                            continue;
                        }
                        foreach (var segment in EntityToLooseSegments(entity, 0))
                        {
                            // A single segment is wrapped in a contour only to get its bounds for
                            // the intersection test.
                            var contour = new ExportContour(new List<Dictionary<string, object>> { segment });
                            var bounds = Bounds.FromContour(contour);
                            if (scopeBounds.Intersects(bounds))
                            {
                                looseSegments.Add(segment);
                            }
                            else
                            {
                                ignored.Add("跳过工作区外片段");
                            }
                        }
                    }
                }
                // Tagged loose segments and in-scope untagged loose segments are joined together,
                // so one outline may be built from both.
                if (looseSegments.Count > 0)
                {
                    foreach (var contour in AssembleLooseSegments(looseSegments, ignored))
                    {
                        contours.Add(contour);
                        records.Add(new ContourRecord(contour, new Dictionary<string, string>()));
                    }
                }
                tr.Commit();
            }
            // An empty result is not an error here. It returns the stale cached payload so a
            // drawing in progress keeps its last good state.
            if (records.Count == 0) return StaleExportByTag(boardId, faceId, sessionId, "CAD 暂时没有可用闭合轮廓，等待用户完成绘制", ignored);
            var result = BuildPayloadFromContourRecords(boardId, faceId, records, "cad-tag", ignored);
            var meta = EnsureMeta(result);
            meta["document"] = Path.GetFileName(doc.Name);
            if (!string.IsNullOrEmpty(sessionId)) meta["sessionId"] = sessionId;
            if (ignored.Count > 0) meta["ignoredErrors"] = ignored;
            // Caches with updateScope false, so the scope cache is not rewritten from this export.
            CachePayload(result, false);
            return Ok(new Dictionary<string, object> { { "message", "已按标签读取 CAD 轮廓" }, { "payload", result } });
        }

        /// <summary>
        /// Chooses the scope in order of priority. A workarea is returned as is, without a margin.
        /// Otherwise the scope comes from the tagged record with role "outer", or from the record
        /// with the largest area, or finally from the cached scope. Whatever is chosen is passed to
        /// Expanded with the margin from ExpandedScopeMargin.
        /// </summary>
        private static Bounds WorkareaOrExpandedScope(Bounds workarea, List<ContourRecord> records, Bounds cachedScope, Dictionary<string, object> cachedPayload)
        {
            if (workarea != null) return workarea;
            Bounds scope = null;
            if (records != null && records.Count > 0)
            {
                var outer = records.FirstOrDefault(item => item.Tag.ContainsKey("role") && item.Tag["role"] == "outer") ?? records.OrderByDescending(item => item.Contour.Area).First();
                scope = Bounds.FromContour(outer.Contour);
            }
            else
            {
                scope = cachedScope;
            }
            if (scope == null) return null;
            return scope.Expanded(ExpandedScopeMargin(scope, cachedPayload));
        }

        /// <summary>
        /// Works out the margin from the larger side of the scope. The normal margin is half that
        /// side, clamped to 200..2000. A cached multi-board workspace uses 8%, clamped to 20..200.
        /// For a 600 x 400 scope, that gives 300 normally and 48 for multi-board. A 100-wide scope
        /// gives 200 and 20.
        /// </summary>
        private static double ExpandedScopeMargin(Bounds scope, Dictionary<string, object> cachedPayload)
        {
            if (scope == null) return 80.0;
            var width = Math.Max(0.0, scope.MaxX - scope.MinX);
            var depth = Math.Max(0.0, scope.MaxY - scope.MinY);
            var fallback = Math.Min(2000.0, Math.Max(200.0, Math.Max(width, depth) * 0.5));
            var meta = cachedPayload == null ? null : GetObject(cachedPayload, "meta");
            var type = meta == null ? "" : GetString(meta, "workspaceType");
            if (type == "multi-board")
            {
                fallback = Math.Min(200.0, Math.Max(20.0, Math.Max(width, depth) * 0.08));
            }
            return fallback;
        }

        private Dictionary<string, object> BatchExportBySession(Dictionary<string, object> payload)
        {
            var sessionId = BatchSessionId(payload);
            var boards = GetRawList(payload, "boards", "INVALID_BATCH");
            // Falls back to the "items" list when "boards" is missing or empty.
            if (boards == null || boards.Count == 0) boards = GetRawList(payload, "items", "INVALID_BATCH");
            if (boards == null) boards = new List<object>();
            if (boards.Count == 0) throw new BridgeException("INVALID_BATCH", "boards must be a non-empty array", 400, null);
            var items = new List<Dictionary<string, object>>();
            var documents = new HashSet<string>();
            // Every entry produces exactly one item with its index, so a failing board never
            // aborts the batch, and items line up with the request.
            for (var index = 0; index < boards.Count; index++)
            {
                var entry = boards[index] as Dictionary<string, object>;
                if (entry == null)
                {
                    items.Add(new Dictionary<string, object> { { "index", index }, { "status", "error" }, { "reason", "missing boardId or faceBoardId" } });
                    continue;
                }
                var boardId = GetString(entry, "boardId");
                var faceId = GetString(entry, "faceBoardId");
                var item = new Dictionary<string, object>
                {
                    { "index", index },
                    { "boardId", CoerceJsonId(boardId) },
                    { "faceBoardId", CoerceJsonId(faceId) }
                };
                if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(faceId))
                {
                    item["status"] = "error";
                    item["reason"] = "missing boardId or faceBoardId";
                    items.Add(item);
                    continue;
                }
                try
                {
                    // Each board reuses the single-board path with the batch session id. It reads
                    // "waiting" and "payload" straight from the reply of ExportByTag.
                    var exported = ExportByTag(new Dictionary<string, object>
                    {
                        { "boardId", boardId },
                        { "faceBoardId", faceId },
                        { "sessionId", sessionId }
                    });
                    var waiting = exported.ContainsKey("waiting") && Convert.ToBoolean(exported["waiting"], CultureInfo.InvariantCulture);
                    // Waiting boards still carry the stale cached payload and detail, but they get
                    // no hash and add no document name.
                    if (waiting)
                    {
                        item["status"] = "waiting";
                        item["message"] = exported.ContainsKey("message") ? exported["message"] : null;
                        item["payload"] = exported.ContainsKey("payload") ? exported["payload"] : null;
                        item["detail"] = exported.ContainsKey("detail") ? exported["detail"] : null;
                        items.Add(item);
                        continue;
                    }
                    var itemPayload = exported.ContainsKey("payload") ? exported["payload"] as Dictionary<string, object> : null;
                    if (itemPayload != null)
                    {
                        var meta = GetObject(itemPayload, "meta");
                        var documentName = GetString(meta, "document");
                        if (!string.IsNullOrEmpty(documentName)) documents.Add(documentName);
                        // The hash comes from ContourSignature of the exported payload.
                        item["hash"] = ContourSignature(itemPayload);
                    }
                    item["status"] = "ok";
                    item["message"] = exported.ContainsKey("message") ? exported["message"] : null;
                    item["payload"] = itemPayload;
                }
                catch (BridgeException exception)
                {
                    item["status"] = "error";
                    item["code"] = exception.Code;
                    item["reason"] = exception.Message;
                    item["detail"] = exception.Detail;
                }
                catch (Exception exception)
                {
                    // AutoCAD exceptions that MapAutoCadException recognises are reported as
                    // "waiting" rather than "error". Any other exception becomes INTERNAL_ERROR.
                    var bridgeException = MapAutoCadException(exception);
                    if (bridgeException != null)
                    {
                        item["status"] = "waiting";
                        item["code"] = bridgeException.Code;
                        item["reason"] = bridgeException.Message;
                        item["detail"] = bridgeException.Detail;
                    }
                    else
                    {
                        item["status"] = "error";
                        item["code"] = "INTERNAL_ERROR";
                        item["reason"] = exception.Message;
                    }
                }
                items.Add(item);
            }
            return Ok(new Dictionary<string, object>
            {
                { "message", "已按多板会话读取 CAD 工作区" },
                { "schema", BatchSchema },
                { "sessionId", sessionId },
                { "documents", documents.OrderBy(item => item).ToList() },
                { "document", documents.Count == 1 ? documents.Single() : ResolveBatchDocumentName(sessionId, boards.OfType<Dictionary<string, object>>().ToList()) },
                { "boardCount", items.Count },
                { "items", items }
            });
        }

        /// <summary>
        /// Exports a session found in the active document. It uses the requested session id when
        /// the inventory has it, and otherwise the inventory's active session.
        /// </summary>
        private Dictionary<string, object> ExportActiveDocumentSession(Dictionary<string, object> payload)
        {
            var inventory = ActiveDocumentSessions();
            var requestedSessionId = GetString(payload, "sessionId");
            Dictionary<string, object> session = null;
            if (!string.IsNullOrEmpty(requestedSessionId))
            {
                foreach (var item in GetObjectList(inventory, "sessions"))
                {
                    if (GetString(item, "sessionId") == requestedSessionId)
                    {
                        session = item;
                        break;
                    }
                }
            }
            if (session == null)
            {
                session = inventory.ContainsKey("activeSession") ? inventory["activeSession"] as Dictionary<string, object> : null;
            }
            // With no session found, it returns a waiting reply with empty lists instead of
            // throwing.
            if (session == null)
            {
                return Ok(new Dictionary<string, object>
                {
                    { "schema", "wh.board-session-export.v1" },
                    { "document", inventory.ContainsKey("document") ? inventory["document"] : null },
                    { "waiting", true },
                    { "message", "当前 CAD Tab 没有可识别的板件互联会话" },
                    { "sessions", new List<object>() },
                    { "items", new List<object>() }
                });
            }
            var boards = GetObjectList(payload, "boards");
            // Boards given in the request take priority over the boards stored on the session.
            if (boards.Count == 0) boards = GetObjectList(session, "boards");
            var exported = BatchExportBySession(new Dictionary<string, object>
            {
                { "schema", BatchSchema },
                { "sessionId", session["sessionId"] },
                { "boards", boards }
            });
            // The batch reply is relabelled with the session-export schema and enriched with
            // inventory data. The inventory's document name takes priority over the one resolved
            // by the batch.
            exported["schema"] = "wh.board-session-export.v1";
            exported["document"] = inventory.ContainsKey("document") ? inventory["document"] : exported.ContainsKey("document") ? exported["document"] : null;
            // The session's own mode wins. Otherwise one board or none counts as "single", and
            // more count as "batch".
            exported["mode"] = session.ContainsKey("mode") ? session["mode"] : boards.Count <= 1 ? "single" : "batch";
            exported["sessions"] = inventory.ContainsKey("sessions") ? inventory["sessions"] : new List<object>();
            exported["activeSession"] = session;
            return exported;
        }

        /// <summary>
        /// Selection export that keeps each contour's XData tag in a ContourRecord, so the payload
        /// is built the same way as a tagged export, but without a board or face id. Failure throws
        /// NO_VALID_CONTOUR with the ignored messages as detail.
        /// </summary>
        private Dictionary<string, object> ExportSelectionWithXData(Document doc, PromptSelectionResult selection)
        {
            var ignored = new List<string>();
            List<ContourRecord> records;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                records = CollectContourRecordsFromSelection(selection, tr, ignored);
                tr.Commit();
            }
            if (records.Count == 0) throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour in selected objects", 400, ignored);
            var result = BuildPayloadFromContourRecords(null, null, records, "cad-selection", ignored);
            CachePayload(result, false);
            return Ok(new Dictionary<string, object>
            {
                { "message", "已读取 CAD 当前选中轮廓" },
                { "payload", result },
                { "selectedCount", selection.Value.Count }
            });
        }

        /// <summary>
        /// Selection export that ignores tags. Contours are deduplicated, the largest by area
        /// becomes the outer contour, and all the others become inners. Every contour is serialised
        /// relative to the outer contour's minimum corner.
        /// </summary>
        private Dictionary<string, object> ExportSelection(Document doc, PromptSelectionResult selection)
        {
            List<ExportContour> contours;
            var ignored = new List<string>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                contours = CollectContoursFromSelection(selection, tr, ignored);
                tr.Commit();
            }
            // The first failure carries ignored, which explains the skipped and unsupported
            // objects. The second also explains the removed duplicates.
            if (contours.Count == 0) throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", 400, ignored);
            contours = DeduplicateContours(contours, ignored);
            if (contours.Count == 0) throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", 400, ignored);
            var outer = contours.OrderByDescending(c => c.Area).First();
            var minX = outer.MinX;
            var minY = outer.MinY;
            // Uses reference equality so that an inner contour with the same area or shape as the
            // outer one is still exported.
            var inners = contours.Where(c => !ReferenceEquals(c, outer)).Select(c => c.ToJson(minX, minY)).ToList();
            var outerJson = outer.ToJson(minX, minY);
            return Ok(new Dictionary<string, object>
            {
                { "message", "已读取 CAD 当前选中轮廓" },
                { "payload", new Dictionary<string, object> { { "schema", Schema }, { "source", "cad-selection" }, { "units", "mm" }, { "width", Round(outer.MaxX - outer.MinX) }, { "depth", Round(outer.MaxY - outer.MinY) }, { "outer", outerJson }, { "inners", inners }, { "meta", new Dictionary<string, object> { { "ignoredErrors", ignored } } } } },
                { "selectedCount", selection.Value.Count }
            });
        }

        /// <summary>
        /// Walks the selection in one transaction. Workarea, temporary-explode and mark objects are
        /// skipped. Closed contours are taken as they are, and open pieces are pooled and assembled
        /// once at the end so that pieces from different entities can join. ignored may be null,
        /// and every write to it is guarded.
        /// </summary>
        private List<ExportContour> CollectContoursFromSelection(PromptSelectionResult selection, Transaction tr, List<string> ignored)
        {
            var contours = new List<ExportContour>();
            var looseSegments = new List<Dictionary<string, object>>();
            foreach (SelectedObject item in selection.Value)
            {
                if (item == null) continue;
                var entity = tr.GetObject(item.ObjectId, OpenMode.ForRead, false) as Entity;
                if (entity == null) continue;
                Dictionary<string, string> tag = GetXData(entity);
                var role = tag.ContainsKey("role") ? tag["role"] : "";
                if (role == WorkareaRole || role == TempExplodeRole || role == "mark")
                {
                    if (ignored != null) ignored.Add("跳过参考/标记对象 " + entity.GetType().Name);
                    continue;
                }
                var exported = ExportEntityContours(entity, 0);
                if (exported.Count > 0)
                {
                    contours.AddRange(exported);
                    continue;
                }
                var loose = EntityToLooseSegments(entity, 0);
                if (loose.Count > 0)
                {
                    looseSegments.AddRange(loose);
                    continue;
                }
                if (ignored != null) ignored.Add("暂不支持读取 " + entity.GetType().Name);
            }
            if (looseSegments.Count > 0)
            {
                contours.AddRange(AssembleLooseSegments(looseSegments, ignored));
            }
            return contours;
        }

        /// <summary>
        /// Lists the sessions of the current document. The first session returned by
        /// DocumentSessions is treated as the active one, and it is null when there are none.
        /// </summary>
        private Dictionary<string, object> ActiveDocumentSessions()
        {
            var doc = RequireDocument();
            var sessions = DocumentSessions(doc);
            return Ok(new Dictionary<string, object>
            {
                { "schema", "wh.board-session.v1" },
                { "document", Path.GetFileName(doc.Name) },
                { "sessionCount", sessions.Count },
                { "sessions", sessions },
                { "activeSession", sessions.Count > 0 ? sessions[0] : null }
            });
        }
    }
}
