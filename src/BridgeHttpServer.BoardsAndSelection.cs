/*
 * Writes boards into AutoCAD drawings and reads selected outlines back as board payloads. A write
 * first prepares or picks a target document, then runs in a second CAD-context call that finds
 * that document again by file name. It then replaces the board's tagged entities with a new outer
 * contour, inner contours, a work area and a mark. A batch write lays boards out left to right in
 * rows with gaps between them and writes each board in its own transaction. Reading turns the
 * selection into contour records, groups them by boardId and faceBoardId from the xdata tags,
 * pools untagged ones separately, and caches each resulting payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        /// <summary>
        /// Creates a document, makes it the active one, and waits until it shows up in the document
        /// collection before handing it back.
        /// </summary>
        private Document NewDocument()
        {
            Document doc = Application.DocumentManager.Add("");
            Application.DocumentManager.MdiActiveDocument = doc;
            WaitForDocumentReady(doc);
            return doc;
        }

        /// <summary>
        /// Polls the document collection for up to five seconds and returns as soon as the document
        /// is found. If the deadline passes it returns anyway, with no error, so callers must not
        /// assume the document is listed.
        /// </summary>
        private void WaitForDocumentReady(Document doc)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    foreach (Document candidate in Application.DocumentManager)
                    {
                        // A match on reference or on file name alone both count as found.
                        if (ReferenceEquals(candidate, doc) || Path.GetFileName(candidate.Name) == Path.GetFileName(doc.Name))
                        {
                            return;
                        }
                    }
                }
                catch
                {
                }

                // Errors thrown while enumerating the collection are ignored, and the loop waits
                // 100 ms before trying again.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Tells whether model space holds any live entity. Temporary exploded entities are erased
        /// first, so a drawing holding only those counts as empty. Calling this therefore changes
        /// the drawing.
        /// </summary>
        private bool IsEffectivelyEmptyDocument(Document doc)
        {
            try
            {
                CleanupTempEntities(doc);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (Entity entity in ModelSpaceEntities(doc.Database, tr))
                    {
                        if (entity != null && !entity.IsErased)
                        {
                            tr.Commit();
                            return false;
                        }
                    }

                    tr.Commit();
                }

                return true;
            }
            catch
            {
                // Any failure while reading reports the drawing as not empty, so callers never
                // reuse a document they could not inspect.
                return false;
            }
        }

        /// <summary>
        /// Erases every model-space entity whose xdata role equals TempExplodeRole and returns how
        /// many it erased. A null document gives 0.
        /// </summary>
        private int CleanupTempEntities(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            int erased = 0;
            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (Entity entity in ModelSpaceEntities(doc.Database, tr))
                    {
                        if (entity == null || entity.IsErased)
                        {
                            continue;
                        }

                        // Entities with no xdata yield an empty tag map, so their role is empty
                        // and they are skipped.
                        Dictionary<string, string> tag = GetXData(entity);
                        string role = tag.ContainsKey("role") ? tag["role"] : "";
                        if (role != TempExplodeRole)
                        {
                            continue;
                        }

                        // A failure on one entity is skipped so the rest can still be erased.
                        try
                        {
                            entity.UpgradeOpen();
                            entity.Erase();
                            erased += 1;
                        }
                        catch
                        {
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
                // If the transaction itself fails, the count reached so far is returned. Erasures
                // in a transaction that was not committed do not persist, so that count may be
                // higher than what was actually removed.
                return erased;
            }

            return erased;
        }

        /// <summary>
        /// Lists reasons why the drawing holds more than the given board: untagged entities,
        /// entities tagged by another schema, and entities tagged for a different boardId or
        /// faceBoardId pair. Temporary exploded entities are ignored. A read failure adds one
        /// message instead of throwing.
        /// </summary>
        private List<string> DocumentPollution(Document doc, string boardId, string faceBoardId)
        {
            var pollution = new List<string>();
            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (Entity entity in ModelSpaceEntities(doc.Database, tr))
                    {
                        Dictionary<string, string> tag = GetXData(entity);
                        string entityType = entity.GetType().Name;
                        string layer = entity.Layer;
                        // A tag map with no entries means the entity has no xdata at all.
                        if (tag.Count == 0)
                        {
                            pollution.Add("存在未标记对象 " + entityType + " on " + layer);
                            continue;
                        }

                        string schema = tag.ContainsKey("schema") ? tag["schema"] : "";
                        string role = tag.ContainsKey("role") ? tag["role"] : "";
                        // TempExplodeRole entities are skipped before the schema check, so they
                        // are never reported, whatever their schema.
                        if (role == TempExplodeRole)
                        {
                            continue;
                        }

                        if (schema != Schema)
                        {
                            pollution.Add("存在非本方案标记对象 " + entityType + " on " + layer);
                            continue;
                        }

                        string otherBoardId = tag.ContainsKey("boardId") ? tag["boardId"] : "";
                        string otherFaceBoardId = tag.ContainsKey("faceBoardId") ? tag["faceBoardId"] : "";
                        // Both ids must match exactly. An entity for the same board but a
                        // different face is still reported.
                        if (otherBoardId != boardId || otherFaceBoardId != faceBoardId)
                        {
                            pollution.Add("存在其他板件对象 boardId=" + otherBoardId + " faceBoardId=" + otherFaceBoardId);
                        }
                    }

                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                pollution.Add("当前图纸不可稳定读取：" + ex.Message);
            }

            // At most 12 messages are returned, in model-space order.
            return pollution.Take(12).ToList();
        }

        /// <summary>
        /// Prepares the document and writes the board in one call, on the current thread, with no
        /// separate CAD-context steps.
        /// </summary>
        private Dictionary<string, object> UpsertBoard(Dictionary<string, object> payload)
        {
            Dictionary<string, object> prepareResult;
            Document doc = PrepareDocumentForUpsert(payload, out prepareResult);
            return UpsertBoardInDocument(doc, payload, prepareResult);
        }

        /// <summary>
        /// Validates the payload, then runs document preparation and the board write as two
        /// separate CAD-context calls.
        /// </summary>
        private Dictionary<string, object> UpsertBoardEndpoint(Dictionary<string, object> payload)
        {
            ValidatePayload(payload);

            // The preparation result carries the chosen document name and whether a new document
            // was created. It is later returned to the client as prepareDocument.
            Dictionary<string, object> prepareResult = ExecuteInCadContext(() =>
            {
                Dictionary<string, object> result;
                PrepareDocumentForUpsert(payload, out result);
                return result;
            });

            string documentName = GetString(prepareResult, "document");
            // A newly created document gets a 300 ms pause before the write.
            if (prepareResult.ContainsKey("createdNewDocument") && Convert.ToBoolean(prepareResult["createdNewDocument"], CultureInfo.InvariantCulture))
            {
                Thread.Sleep(300);
            }

            // The target is looked up again by the file name from preparation. If no document has
            // that name, the call falls back to RequireDocument.
            return ExecuteInCadContext(() =>
            {
                Document targetDoc = FindDocumentByName(documentName) ?? RequireDocument();
                return UpsertBoardInDocument(targetDoc, payload, prepareResult);
            });
        }

        /// <summary>
        /// Replaces one board's drawing content. Entities already tagged with this boardId and
        /// faceBoardId are erased, then the outer contour, the inner contours, the work area and
        /// the mark are written, all in one transaction. extraTags are merged into every entity's
        /// tags by MakeBaseTags. The payload is cached only after the commit succeeds.
        /// </summary>
        private Dictionary<string, object> UpsertBoardInDocument(
            Document doc,
            Dictionary<string, object> payload,
            Dictionary<string, object> prepareResult,
            Dictionary<string, string> extraTags = null)
        {
            Database db = doc.Database;
            // Runs in its own lock and transaction before the main one, and unlocks the work-area
            // layer if it already exists.
            PrepareWorkareaLayerForWrite(doc);
            using (DocumentLock docLock = doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(db, tr, "WH_BOARD_OUTLINE", 1);
                EnsureLayer(db, tr, "WH_BOARD_INNER", 3);
                EnsureLayer(db, tr, "WH_BOARD_MARK", 8);
                EnsureLayer(db, tr, "WH_BOARD_WORKAREA", 4);
                EnsureRegApp(db, tr, XDataApp);
                EnsureRegApp(db, tr, LegacyXDataApp);
                // The work-area layer stays unlocked while the old board entities are erased and
                // new ones are written. It is locked again just before the commit.
                SetLayerLocked(db, tr, "WH_BOARD_WORKAREA", false);
                SetLayerPlottable(db, tr, "WH_BOARD_WORKAREA", false);

                // The id pair decides which existing entities are erased and is written into every
                // new entity's tags.
                string boardId = GetString(payload, "boardId");
                string faceBoardId = GetString(payload, "faceBoardId");
                string sessionId = PayloadSessionId(payload, "quadano-board-poc");
                Dictionary<string, string> baseTag = MakeBaseTags(boardId, faceBoardId, sessionId, extraTags);
                // Erasing before drawing is what makes a repeated upsert of the same board replace
                // its entities instead of duplicating them.
                int deleted = EraseBoardEntities(db, tr, boardId, faceBoardId);

                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                Dictionary<string, object> outer = GetObject(payload, "outer");
                // The outer contour gets role "outer". Each inner contour gets "inner:" plus its
                // zero-based position in the inners list, for example inner:0 and inner:1 for two
                // inners.
                Entity outerEntity = CreateContourEntity(outer, "WH_BOARD_OUTLINE");
                TagEntity(outerEntity, baseTag, "outer");
                modelSpace.AppendEntity(outerEntity);
                tr.AddNewlyCreatedDBObject(outerEntity, true);

                int innerCount = 0;
                // innerCount in the response is the number of entities created here.
                foreach (Dictionary<string, object> inner in GetObjectList(payload, "inners"))
                {
                    Entity innerEntity = CreateContourEntity(inner, "WH_BOARD_INNER");
                    TagEntity(innerEntity, baseTag, "inner:" + innerCount);
                    modelSpace.AppendEntity(innerEntity);
                    tr.AddNewlyCreatedDBObject(innerEntity, true);
                    innerCount += 1;
                }

                // The mark is placed using the bounds returned by the work-area step, so the work
                // area must be drawn first.
                Bounds workareaBounds = DrawWorkarea(db, tr, modelSpace, payload, baseTag);
                DrawMark(tr, modelSpace, payload, baseTag, workareaBounds);
                SetLayerLocked(db, tr, "WH_BOARD_WORKAREA", true);
                tr.Commit();
                // Zooming happens after the commit, and its success flag goes into the response
                // instead of failing the write.
                CachePayload(payload, true);
                bool zoomExtents = TryZoomExtents(doc);

                // The response echoes boardId and faceBoardId exactly as the payload sent them
                // when present. Otherwise it falls back to CoerceJsonId on the string form.
                return Ok(new Dictionary<string, object>
                {
                    { "message", "已写入 AutoCAD C# Native Bridge" },
                    { "deletedTaggedEntities", deleted },
                    { "boardId", payload.ContainsKey("boardId") ? payload["boardId"] : CoerceJsonId(boardId) },
                    { "faceBoardId", payload.ContainsKey("faceBoardId") ? payload["faceBoardId"] : CoerceJsonId(faceBoardId) },
                    { "outerSegments", GetObjectList(outer, "segments").Count },
                    { "innerCount", innerCount },
                    { "document", Path.GetFileName(doc.Name) },
                    { "sessionId", sessionId },
                    { "zoomExtents", zoomExtents },
                    { "prepareDocument", prepareResult }
                });
            }
        }

        /// <summary>
        /// Unlocks the work-area layer and marks it non-plottable, but only if the layer already
        /// exists. Any failure is swallowed, and the later write in UpsertBoardInDocument surfaces
        /// it instead.
        /// </summary>
        private static void PrepareWorkareaLayerForWrite(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            try
            {
                Database db = doc.Database;
                using (DocumentLock docLock = doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (lt.Has("WH_BOARD_WORKAREA"))
                    {
                        LayerTableRecord workareaLayer = (LayerTableRecord)tr.GetObject(lt["WH_BOARD_WORKAREA"], OpenMode.ForWrite);
                        workareaLayer.IsLocked = false;
                        workareaLayer.IsPlottable = false;
                    }

                    tr.Commit();
                }
            }
            catch
            {
                // An unopened or read-only drawing is left for UpsertBoardInDocument to report.
            }
        }

        /// <summary>
        /// Fits the drawing's current view to the extents of its model space. Any failure gives
        /// false, so the write that calls it after its commit still succeeds.
        /// </summary>
        private static bool TryZoomExtents(Document doc)
        {
            try
            {
                Database db = doc.Database;
                db.UpdateExt(true);
                // An empty drawing leaves Extmin above Extmax, and there is nothing to fit.
                if (db.Extmin.X > db.Extmax.X || db.Extmin.Y > db.Extmax.Y)
                {
                    return false;
                }

                using (ViewTableRecord view = doc.Editor.GetCurrentView())
                {
                    view.CenterPoint = new Point2d((db.Extmin.X + db.Extmax.X) / 2.0, (db.Extmin.Y + db.Extmax.Y) / 2.0);
                    view.Width = db.Extmax.X - db.Extmin.X;
                    view.Height = db.Extmax.Y - db.Extmin.Y;
                    doc.Editor.SetCurrentView(view);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes each board of a batch into one document, placed left to right in rows. Every
        /// board goes through UpsertBoardInDocument with its own transaction. If one board throws,
        /// the boards already written stay committed and the exception propagates.
        /// </summary>
        private Dictionary<string, object> BatchUpsertBoardsInDocument(
            Dictionary<string, object> payload,
            Document doc,
            Dictionary<string, object> prepareResult)
        {
            List<Dictionary<string, object>> boards = NormalizeBatchBoards(payload);
            string sessionId = BatchSessionId(payload);
            var items = new List<Dictionary<string, object>>();
            // Layout cursor: layoutOrigin is the x where the next work area starts, rowY is the
            // bottom of the current row, and rowHeight is the tallest work-area depth in that row.
            double layoutOrigin = 0;
            double rowY = 0;
            double rowHeight = 0;

            for (int index = 0; index < boards.Count; index++)
            {
                Dictionary<string, object> source = boards[index];
                ExportContour originalContour = ContourFromPayload(source);
                // Size is the larger of the declared width or depth and the contour's extent, and
                // never less than 1.
                double rawWidth = Math.Max(GetDouble(source, "width"), originalContour.MaxX - originalContour.MinX);
                double rawDepth = Math.Max(GetDouble(source, "depth"), originalContour.MaxY - originalContour.MinY);
                rawWidth = Math.Max(1, rawWidth);
                rawDepth = Math.Max(1, rawDepth);
                // The margin is half the larger side, kept between 200 and 2000. For an 800 by 400
                // board: max(400, 200) = 400, so the work area is 1600 by 1200. A 5000-wide board
                // gets 2000 instead of 2500, and a 100 by 50 board gets 200.
                double margin = Math.Min(2000, Math.Max(200, Math.Max(rawWidth * 0.5, rawDepth * 0.5)));
                double workWidth = rawWidth + margin * 2;
                double workDepth = rawDepth + margin * 2;

                // A new row starts when this work area would pass x = 12000. The first board never
                // wraps. The next row begins 600 above the tallest work area of the previous row.
                if (items.Count > 0 && layoutOrigin + workWidth > 12000)
                {
                    layoutOrigin = 0;
                    rowY += rowHeight + 600;
                    rowHeight = 0;
                }

                // The contour is shifted so its minimum corner sits at (layoutOrigin + margin,
                // rowY + margin). With layoutOrigin 0, margin 400 and MinX 50, boardX is 350.
                double boardX = layoutOrigin + margin - originalContour.MinX;
                double boardY = rowY + margin - originalContour.MinY;
                Dictionary<string, object> translated = TranslatePayload(source, boardX, boardY);
                Dictionary<string, object> translatedMeta = EnsureMeta(translated);
                // Batch fields overwrite whatever the source meta held, so every board carries the
                // batch session id and its position in the batch.
                translatedMeta["sessionId"] = sessionId;
                translatedMeta["workspaceType"] = "multi-board-independent";
                translatedMeta["batchIndex"] = index;
                translatedMeta["displayTransform"] = "none";

                // These tags are added to every entity of this board, on top of the base tags.
                var itemTags = new Dictionary<string, string>
                {
                    { "workspaceType", "multi-board-independent" },
                    { "workareaIndex", Convert.ToString(index, CultureInfo.InvariantCulture) },
                    { "displayTransform", "none" }
                };
                // Each board gets its own preparation record noting that the document was already
                // prepared, with an empty pollution list, instead of the batch-level result.
                Dictionary<string, object> item = UpsertBoardInDocument(
                    doc,
                    translated,
                    new Dictionary<string, object>
                    {
                        { "createdNewDocument", false },
                        { "document", Path.GetFileName(doc.Name) },
                        { "reason", "batch document already prepared" },
                        { "pollution", new List<string>() }
                    },
                    itemTags);
                item["index"] = index;
                item["origin"] = new List<object> { Round(boardX), Round(boardY) };
                item["layoutSize"] = new Dictionary<string, object>
                {
                    { "width", Round(rawWidth) },
                    { "height", Round(rawDepth) },
                    { "layout", "independent-workarea" },
                    { "displayTransform", "none" },
                    { "workareaMargin", Round(margin) },
                    { "workareaWidth", Round(workWidth) },
                    { "workareaHeight", Round(workDepth) }
                };
                items.Add(item);

                // The next board starts 600 past this work area's right edge. In the 1600-wide
                // example, the next layoutOrigin is 2200.
                layoutOrigin += workWidth + 600;
                rowHeight = Math.Max(rowHeight, workDepth);
            }

            return Ok(new Dictionary<string, object>
            {
                { "message", "已批量写入 AutoCAD C# Native Bridge 多板工作区" },
                { "schema", BatchSchema },
                { "sessionId", sessionId },
                { "document", Path.GetFileName(doc.Name) },
                { "boardCount", items.Count },
                { "workspaceMode", "independent-workareas" },
                { "prepareDocument", prepareResult },
                { "items", items }
            });
        }

        /// <summary>
        /// Same two-step flow as the single-board endpoint: prepare the batch document in one
        /// CAD-context call, pause 300 ms if it was newly created, then find it again by name and
        /// write all boards in a second call.
        /// </summary>
        private Dictionary<string, object> BatchUpsertBoardsEndpoint(Dictionary<string, object> payload)
        {
            ValidateBatchPayload(payload);

            Dictionary<string, object> prepareResult = ExecuteInCadContext(() =>
            {
                Dictionary<string, object> result;
                PrepareDocumentForBatchUpsert(payload, out result);
                return result;
            });

            // The document name from preparation is the only link between the two CAD-context
            // calls.
            string documentName = GetString(prepareResult, "document");
            if (prepareResult.ContainsKey("createdNewDocument") && Convert.ToBoolean(prepareResult["createdNewDocument"], CultureInfo.InvariantCulture))
            {
                Thread.Sleep(300);
            }

            return ExecuteInCadContext(() =>
            {
                Document targetDoc = FindDocumentByName(documentName) ?? RequireDocument();
                return BatchUpsertBoardsInDocument(payload, targetDoc, prepareResult);
            });
        }

        /// <summary>
        /// Exports the chosen selection as one result through ExportSelectionWithXData.
        /// </summary>
        private Dictionary<string, object> ExportSelected(Dictionary<string, object> payload)
        {
            Document doc = RequireDocument();
            PromptSelectionResult selection = GetSelectionForExport(doc, payload);
            return ExportSelectionWithXData(doc, selection);
        }

        /// <summary>
        /// Selects every object in the drawing. If nothing can be selected, it reports
        /// NO_VALID_CONTOUR, not NO_SELECTION.
        /// </summary>
        private Dictionary<string, object> ExportAll()
        {
            Document doc = RequireDocument();
            PromptSelectionResult selection = doc.Editor.SelectAll();
            if (selection.Status != PromptStatus.OK)
            {
                throw new BridgeException("NO_VALID_CONTOUR", "No valid closed contour", System.Net.HttpStatusCode.BadRequest);
            }

            return ExportSelectionWithXData(doc, selection);
        }

        /// <summary>
        /// Reads the selection inside one transaction. It builds items first from contours tagged
        /// with a board id pair, then from untagged contours, so item indexes are sequential with
        /// the tagged items first.
        /// </summary>
        private Dictionary<string, object> ExportSelectedBatch(Dictionary<string, object> payload)
        {
            Document doc = RequireDocument();
            PromptSelectionResult selection = GetSelectionForExport(doc, payload);
            var items = new List<Dictionary<string, object>>();
            var ignored = new List<string>();

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Reasons for skipped objects collect in ignored, and each item later starts from
                // a copy of that list.
                List<ContourRecord> records = CollectContourRecordsFromSelection(selection, tr, ignored);
                AddTaggedBatchSelectionItems(items, records, ignored);
                AddUntaggedBatchSelectionItems(items, records, ignored);
                tr.Commit();
            }

            // Payloads are cached before the empty check, and an empty result throws with the
            // ignored reasons attached.
            CacheItemPayloads(items);
            if (items.Count == 0)
            {
                throw new BridgeException("NO_VALID_CONTOUR", "选中对象里没有可用闭合轮廓", System.Net.HttpStatusCode.BadRequest, ignored);
            }

            return Ok(new Dictionary<string, object>
            {
                { "message", "已读取 CAD 选中多轮廓" },
                { "schema", "wh.board-batch-import-result.v1" },
                { "selectedCount", selection.Value.Count },
                { "itemCount", items.Count },
                { "items", items },
                { "ignoredErrors", ignored }
            });
        }

        /// <summary>
        /// Picks the selection in a fixed order. First a select-all when selectAllForDebug is true
        /// and it succeeds, then the pickfirst selection, then an interactive prompt. When all
        /// fail, it throws NO_SELECTION.
        /// </summary>
        private PromptSelectionResult GetSelectionForExport(Document doc, Dictionary<string, object> payload)
        {
            // If select-all does not return OK, the flow goes on to the later options instead of
            // failing.
            if (payload.ContainsKey("selectAllForDebug") && Convert.ToBoolean(payload["selectAllForDebug"], CultureInfo.InvariantCulture))
            {
                PromptSelectionResult debugSelection = doc.Editor.SelectAll();
                if (debugSelection.Status == PromptStatus.OK)
                {
                    return debugSelection;
                }
            }

            // A selection the user made before the command ran is used as is, without prompting.
            PromptSelectionResult implied = doc.Editor.SelectImplied();
            if (implied.Status == PromptStatus.OK)
            {
                return implied;
            }

            // Prompting is on unless the payload explicitly sets interactive to false.
            bool interactive = !payload.ContainsKey("interactive") || Convert.ToBoolean(payload["interactive"], CultureInfo.InvariantCulture);
            if (interactive)
            {
                var options = new PromptSelectionOptions();
                options.MessageForAdding = "\nSelect CAD board contours to export: ";
                PromptSelectionResult userSelection = doc.Editor.GetSelection(options);
                if (userSelection.Status == PromptStatus.OK)
                {
                    return userSelection;
                }
            }

            // Reached when the user cancels the prompt, selects nothing, or prompting is turned
            // off.
            throw new BridgeException("NO_SELECTION", "请先在 AutoCAD 中选中轮廓对象后再导出", System.Net.HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Turns selected entities into contour records. Entities that give closed contours keep
        /// their own xdata tags. Loose segments from all remaining entities are pooled and
        /// assembled together, so one assembled contour can join pieces from several entities, and
        /// those contours carry an empty tag map.
        /// </summary>
        private List<ContourRecord> CollectContourRecordsFromSelection(
            PromptSelectionResult selection,
            Transaction tr,
            List<string> ignored)
        {
            var records = new List<ContourRecord>();
            var looseSegments = new List<Dictionary<string, object>>();

            foreach (SelectedObject selected in selection.Value)
            {
                if (selected == null)
                {
                    continue;
                }

                // The false argument leaves erased objects unopened. Anything that is not an
                // Entity is skipped silently.
                var entity = tr.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                if (entity == null)
                {
                    continue;
                }

                Dictionary<string, string> tag = GetXData(entity);
                string role = tag.ContainsKey("role") ? tag["role"] : "";
                // Work-area, temporary exploded and mark entities are reference geometry, so they
                // are skipped and noted in ignored.
                if (role == WorkareaRole || role == TempExplodeRole || role == "mark")
                {
                    if (ignored != null)
                    {
                        ignored.Add("跳过参考/标记对象 " + entity.GetType().Name);
                    }
                    continue;
                }

                // Closed contours are tried first. An entity that yields any is not also broken
                // into loose segments.
                List<ExportContour> contours = ExportEntityContours(entity, 0);
                if (contours.Count > 0)
                {
                    foreach (ExportContour contour in contours)
                    {
                        records.Add(new ContourRecord(contour, tag));
                    }

                    continue;
                }

                // An entity that yields neither contours nor segments is reported as unsupported.
                List<Dictionary<string, object>> segments = EntityToLooseSegments(entity, 0);
                if (segments.Count > 0)
                {
                    looseSegments.AddRange(segments);
                }
                else if (ignored != null)
                {
                    ignored.Add("暂不支持读取 " + entity.GetType().Name);
                }
            }

            // Pooled segments are assembled only after every selected entity has been visited, so
            // segments can connect across entities.
            if (looseSegments.Count > 0)
            {
                foreach (ExportContour contour in AssembleLooseSegments(looseSegments, ignored))
                {
                    records.Add(new ContourRecord(contour, new Dictionary<string, string>()));
                }
            }

            return records;
        }

        /// <summary>
        /// Groups records whose tags hold a non-empty boardId and faceBoardId into one item per
        /// pair. The key is boardId:faceBoardId, and it is split again on ':' to recover the two
        /// ids.
        /// </summary>
        private static void AddTaggedBatchSelectionItems(
            List<Dictionary<string, object>> items,
            List<ContourRecord> records,
            List<string> ignored)
        {
            var groups = new Dictionary<string, List<ContourRecord>>();
            foreach (ContourRecord record in records)
            {
                string groupBoardId = record.Tag.ContainsKey("boardId") ? record.Tag["boardId"] : "";
                string groupFaceBoardId = record.Tag.ContainsKey("faceBoardId") ? record.Tag["faceBoardId"] : "";
                // Records missing either id are left for the untagged pass.
                if (string.IsNullOrEmpty(groupBoardId) || string.IsNullOrEmpty(groupFaceBoardId))
                {
                    continue;
                }

                string key = groupBoardId + ":" + groupFaceBoardId;
                if (!groups.ContainsKey(key))
                {
                    groups[key] = new List<ContourRecord>();
                }
                groups[key].Add(record);
            }

            // Each group becomes one payload. Its sessionId comes from the first non-empty
            // sessionId tag among the group's records.
            foreach (KeyValuePair<string, List<ContourRecord>> group in groups)
            {
                string[] parts = group.Key.Split(':');
                string groupBoardId = parts.Length > 0 ? parts[0] : "";
                string groupFaceBoardId = parts.Length > 1 ? parts[1] : "";
                // Each item starts from its own copy of the shared ignored list, so messages added
                // for one item do not leak into the others.
                var itemIgnored = new List<string>(ignored);
                Dictionary<string, object> payload = BuildPayloadFromContourRecords(
                    groupBoardId,
                    groupFaceBoardId,
                    group.Value,
                    "cad-selection-batch",
                    itemIgnored);
                Dictionary<string, object> itemMeta = EnsureMeta(payload);
                itemMeta["ignoredErrors"] = itemIgnored;
                // Records without a sessionId tag map to null and are skipped by the
                // FirstOrDefault filter. If none has one, meta keeps whatever
                // BuildPayloadFromContourRecords set.
                string sessionId = group.Value.Select(item => item.Tag.ContainsKey("sessionId") ? item.Tag["sessionId"] : null).FirstOrDefault(item => !string.IsNullOrEmpty(item));
                if (!string.IsNullOrEmpty(sessionId))
                {
                    itemMeta["sessionId"] = sessionId;
                }

                // index is the running item count, so numbering continues from the items already
                // added.
                items.Add(new Dictionary<string, object>
                {
                    { "index", items.Count },
                    { "status", "ok" },
                    { "matchMode", "xdata" },
                    { "boardId", payload.ContainsKey("boardId") ? payload["boardId"] : CoerceJsonId(groupBoardId) },
                    { "faceBoardId", payload.ContainsKey("faceBoardId") ? payload["faceBoardId"] : CoerceJsonId(groupFaceBoardId) },
                    { "hash", ContourSignature(payload) },
                    { "payload", payload }
                });
            }
        }

        /// <summary>
        /// Builds items from contours whose tags lack boardId or faceBoardId, including those
        /// assembled from loose segments. GroupUntaggedContoursForBatch decides which contours form
        /// one item, and those items report null ids with matchMode unassigned.
        /// </summary>
        private static void AddUntaggedBatchSelectionItems(
            List<Dictionary<string, object>> items,
            List<ContourRecord> records,
            List<string> ignored)
        {
            // A record counts here when one of the two keys is absent or empty, the records that
            // the tagged pass leaves.
            List<ExportContour> unassigned = records
                .Where(record => !record.Tag.ContainsKey("boardId") || !record.Tag.ContainsKey("faceBoardId")
                    || string.IsNullOrEmpty(record.Tag["boardId"]) || string.IsNullOrEmpty(record.Tag["faceBoardId"]))
                .Select(record => record.Contour)
                .ToList();
            foreach (List<ExportContour> candidates in GroupUntaggedContoursForBatch(unassigned))
            {
                var itemIgnored = new List<string>(ignored);
                // Null board ids are passed, so the payload is built without a board identity.
                Dictionary<string, object> payload = BuildPayloadFromContours(null, null, candidates, "cad-selection-batch", itemIgnored);
                EnsureMeta(payload)["ignoredErrors"] = itemIgnored;
                items.Add(new Dictionary<string, object>
                {
                    { "index", items.Count },
                    { "status", "ok" },
                    { "matchMode", "unassigned" },
                    { "boardId", null },
                    { "faceBoardId", null },
                    { "hash", ContourSignature(payload) },
                    { "payload", payload }
                });
            }
        }

        /// <summary>
        /// Caches each item's payload and skips items whose payload entry is missing or is not a
        /// string-keyed dictionary. A null list does nothing.
        /// </summary>
        private void CacheItemPayloads(List<Dictionary<string, object>> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (Dictionary<string, object> item in items)
            {
                // The as cast turns a payload of any other type into null, which is then skipped.
                Dictionary<string, object> payload = item.ContainsKey("payload") ? item["payload"] as Dictionary<string, object> : null;
                if (payload != null)
                {
                    CachePayload(payload, false);
                }
            }
        }
    }
}
