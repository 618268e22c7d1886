/*
 * Reports the board-contour sessions recorded in the open drawings and inspects selected objects
 * for the local bridge. Session data comes from tagged model-space entities: OpenDocumentSessions
 * and DocumentSessions group them into per-drawing session summaries, and the FindDocument helpers
 * pick which drawing a request acts on. ClearSession uses those helpers to choose a drawing, then
 * erases its tagged objects. DebugSelectionTypes passes each selected entity through
 * DescribeEntity, which collects safe-read metadata and ends with DescribeParseDiagnostics, a
 * staged check of whether the entity can be imported as a closed contour. The other debug routes
 * draw untagged test geometry for the exporters, and erase or copy a layer's or a board's objects
 * as a user would.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AlraLia;

internal sealed partial class BridgeHttpServer
{
    /// <summary>
    /// Lists tagged sessions for every open drawing. RequireDocument is called first, so the
    /// request needs an active drawing even though all drawings are scanned.
    /// </summary>
    private Dictionary<string, object> OpenDocumentSessions()
    {
        var activeDoc = RequireDocument();
        var documents = new List<Dictionary<string, object>>();
        foreach (Autodesk.AutoCAD.ApplicationServices.Document? otherDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            // A drawing that throws while being read still gets an entry, marked "waiting" with
            // zero sessions, so one failing drawing never hides the others.
            try
            {
                var sessions = DocumentSessions(otherDoc!);
                documents.Add(new Dictionary<string, object?>
                {
                    ["document"] = Path.GetFileName(otherDoc!.Name),
                    ["sessionCount"] = sessions.Count,
                    ["sessions"] = sessions,
                });
            }
            catch
            {
                // A null document reaches this branch through the exception and keeps a null name.
                // That null is then filtered out of openDocuments, but the entry still counts in
                // documentCount.
                documents.Add(new Dictionary<string, object?>
                {
                    ["document"] = otherDoc is null ? null : Path.GetFileName(otherDoc.Name),
                    ["sessionCount"] = 0,
                    ["sessions"] = new List<Dictionary<string, object>>(),
                    ["waiting"] = true,
                });
            }
        }

        return Ok(new Dictionary<string, object?>
        {
            ["schema"] = "wh.board-session.v1",
            ["activeDocument"] = Path.GetFileName(activeDoc.Name),
            ["documentCount"] = documents.Count,
            ["openDocuments"] = documents
                .Select(item => item["document"])
                .Where(item => item is not null)
                .ToList(),
            ["documents"] = documents,
        });
    }

    /// <summary>
    /// Groups this drawing's tagged model-space entities into sessions keyed by sessionId. Inside a
    /// session, boards are kept unique by boardId and faceBoardId. Sessions come back sorted with
    /// the largest board count first.
    /// </summary>
    private List<Dictionary<string, object>> DocumentSessions(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var sessions = new Dictionary<string, Dictionary<string, object?>>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var entity in ModelSpaceEntities(doc.Database, tr))
            {
                var data = GetXData(entity);
                // Only entities whose xdata schema equals Schema take part. Untagged or foreign
                // geometry is ignored.
                if (!data.ContainsKey("schema") || data["schema"] != Schema)
                {
                    continue;
                }
                var role = data.ContainsKey("role") ? data["role"] : string.Empty;
                // Entities with the TempExplodeRole role are never counted as boards.
                if (role == TempExplodeRole)
                {
                    continue;
                }
                var boardId = data.ContainsKey("boardId") ? data["boardId"] : string.Empty;
                var faceBoardId = data.ContainsKey("faceBoardId") ? data["faceBoardId"] : string.Empty;
                // A board entry needs both ids. An entity missing either one is skipped rather
                // than grouped under a partial key.
                if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(faceBoardId))
                {
                    continue;
                }
                // Tagged entities without a sessionId are grouped under the fixed id
                // "quadano-board-poc".
                var sessionId = data.ContainsKey("sessionId") ? data["sessionId"] : "quadano-board-poc";
                if (!sessions.ContainsKey(sessionId))
                {
                    // The "_keys" and "_workspaceTypes" sets are working state used only during
                    // grouping. They are removed before the session is returned.
                    sessions[sessionId] = new Dictionary<string, object?>
                    {
                        ["schema"] = "wh.board-session.v1",
                        ["sessionId"] = sessionId,
                        ["document"] = Path.GetFileName(doc.Name),
                        ["mode"] = "single",
                        ["boards"] = new List<Dictionary<string, object>>(),
                        ["_keys"] = new HashSet<string>(),
                        ["_workspaceTypes"] = new HashSet<string>(),
                    };
                }
                if (data.ContainsKey("workspaceType") && !string.IsNullOrEmpty(data["workspaceType"]))
                {
                    ((HashSet<string>)sessions[sessionId]["_workspaceTypes"]).Add(data["workspaceType"]);
                }
                var keys = (HashSet<string>)sessions[sessionId]["_keys"];
                // The dedupe key joins both ids, for example boardId 12 and faceBoardId 3 give
                // "12:3". Several entities for the same board yield one entry, and the role kept
                // is the one from the first entity seen.
                var key = boardId + ":" + faceBoardId;
                if (keys.Contains(key))
                {
                    continue;
                }
                keys.Add(key);
                var boards = (List<Dictionary<string, object>>)sessions[sessionId]["boards"];
                boards.Add(new Dictionary<string, object?>
                {
                    ["boardId"] = boardId,
                    ["faceBoardId"] = faceBoardId,
                    ["role"] = role,
                });
            }
            // The transaction only reads, so committing just ends it.
            tr.Commit();
        }

        var result = new List<Dictionary<string, object>>();
        foreach (var session in sessions.Values)
        {
            var boards = (List<Dictionary<string, object>>)session["boards"];
            var workspaceTypes = (HashSet<string>)session["_workspaceTypes"];
            session.Remove("_keys");
            session.Remove("_workspaceTypes");
            session["boardCount"] = boards.Count;
            // Any workspaceType containing "multi", in any letter case, forces batch mode. For
            // example, one board tagged "MultiFace" reports "batch", while one board with no such
            // type reports "single".
            var isBatchWorkspace = workspaceTypes.Any(item => item.IndexOf("multi", StringComparison.OrdinalIgnoreCase) >= 0);
            session["mode"] = boards.Count > 1 || isBatchWorkspace ? "batch" : "single";
            result.Add(session);
        }
        // Sessions with more boards come first. For example, counts 3 and 1 order as 3, then 1.
        // Equal counts fall back to ordinal sessionId order, so the output is stable for identical
        // data.
        result.Sort((a, b) =>
        {
            var countCompare = Convert.ToInt32(b["boardCount"], CultureInfo.InvariantCulture).CompareTo(Convert.ToInt32(a["boardCount"], CultureInfo.InvariantCulture));
            if (countCompare != 0)
            {
                return countCompare;
            }
            return StringComparer.Ordinal.Compare(GetString(a, "sessionId"), GetString(b, "sessionId"));
        });
        return result;
    }

    /// <summary>
    /// Returns the first drawing, in DocumentManager order, whose model space holds an entity
    /// accepted by ScopeTagMatches for these ids and session. It returns null when none matches.
    /// </summary>
    private Autodesk.AutoCAD.ApplicationServices.Document? FindDocumentForScope(string boardId, string faceBoardId, string sessionId)
    {
        foreach (Autodesk.AutoCAD.ApplicationServices.Document? otherDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            try
            {
                using var tr = otherDoc!.Database.TransactionManager.StartTransaction();
                foreach (var entity in ModelSpaceEntities(otherDoc.Database, tr))
                {
                    var data = GetXData(entity);
                    if (!ScopeTagMatches(data, boardId, faceBoardId, sessionId))
                    {
                        continue;
                    }
                    // On a match the transaction is committed before returning. The using
                    // declaration then disposes it as the method exits.
                    tr.Commit();
                    return otherDoc;
                }
                tr.Commit();
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Same search as FindDocumentForScope, but it matches on schema and an exact sessionId only.
    /// An empty sessionId returns null without scanning anything.
    /// </summary>
    private Autodesk.AutoCAD.ApplicationServices.Document? FindDocumentForSession(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return null;
        }
        foreach (Autodesk.AutoCAD.ApplicationServices.Document? otherDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            try
            {
                using var tr = otherDoc!.Database.TransactionManager.StartTransaction();
                foreach (var entity in ModelSpaceEntities(otherDoc.Database, tr))
                {
                    var data = GetXData(entity);
                    if (!data.ContainsKey("schema") || data["schema"] != Schema)
                    {
                        continue;
                    }
                    if (!data.ContainsKey("sessionId") || data["sessionId"] != sessionId)
                    {
                        continue;
                    }
                    tr.Commit();
                    return otherDoc;
                }
                tr.Commit();
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Matches by bare file name, using the same Path.GetFileName form that the session listings
    /// report. The first drawing with that name wins.
    /// </summary>
    private Autodesk.AutoCAD.ApplicationServices.Document? FindDocumentByName(string documentName)
    {
        if (string.IsNullOrEmpty(documentName))
        {
            return null;
        }
        foreach (Autodesk.AutoCAD.ApplicationServices.Document? otherDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            try
            {
                if (Path.GetFileName(otherDoc!.Name) == documentName)
                {
                    return otherDoc;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a drawing name only when every board that can be located resolves to one single
    /// drawing. Boards that cannot be found are ignored. For example, two boards in A.dwg plus one
    /// missing board give "A.dwg". Boards spread across A.dwg and B.dwg give null, and so does an
    /// empty list.
    /// </summary>
    private string? ResolveBatchDocumentName(string sessionId, List<Dictionary<string, object>> boards)
    {
        var documentNames = new HashSet<string>();
        foreach (var board in boards)
        {
            var boardId = GetString(board, "boardId");
            var faceBoardId = GetString(board, "faceBoardId");
            var doc = FindDocumentForScope(boardId, faceBoardId, sessionId);
            if (doc != null)
            {
                documentNames.Add(Path.GetFileName(doc.Name));
            }
        }
        return documentNames.Count == 1 ? documentNames.First() : null;
    }

    /// <summary>
    /// Chooses the target drawing in order: first by board scope when both ids are given, then by
    /// sessionId, and finally the active drawing. If nothing matches, the erase runs against the
    /// active drawing.
    /// </summary>
    private Dictionary<string, object> ClearSession(Dictionary<string, object?> payload)
    {
        var boardId = GetString(payload, "boardId");
        var faceBoardId = GetString(payload, "faceBoardId");
        var sessionId = GetString(payload, "sessionId");
        Autodesk.AutoCAD.ApplicationServices.Document? doc = null;
        if (!string.IsNullOrEmpty(boardId) && !string.IsNullOrEmpty(faceBoardId))
        {
            doc = FindDocumentForScope(boardId, faceBoardId, sessionId);
        }
        if (doc == null && !string.IsNullOrEmpty(sessionId))
        {
            doc = FindDocumentForSession(sessionId);
        }
        doc ??= RequireDocument();
        var db = doc.Database;
        // The drawing is locked before it is written to, because it may not be the active one and
        // the request runs outside a command.
        using var docLock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        // The work-area layer is unlocked first because AutoCAD refuses to open entities on a
        // locked layer for write. Without this step, erasing tagged objects on that layer would
        // fail. The layer is left unlocked afterwards.
        SetLayerLocked(db, tr, "WH_BOARD_WORKAREA", false);
        // With both board ids given, only that board's tagged objects are erased. Otherwise every
        // object of the session is erased, through EraseTaggedEntitiesBySession.
        var count = !string.IsNullOrEmpty(boardId) && !string.IsNullOrEmpty(faceBoardId)
            ? EraseTaggedEntities(db, tr, boardId, faceBoardId, sessionId)
            : EraseTaggedEntitiesBySession(db, tr, sessionId);
        tr.Commit();
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已清理 C# Native Bridge 标记对象",
            ["document"] = Path.GetFileName(doc.Name),
            ["sessionId"] = string.IsNullOrEmpty(sessionId) ? null : sessionId,
            ["boardId"] = string.IsNullOrEmpty(boardId) ? null : CoerceJsonId(boardId),
            ["faceBoardId"] = string.IsNullOrEmpty(faceBoardId) ? null : CoerceJsonId(faceBoardId),
            ["deletedTaggedEntities"] = count,
        });
    }

    /// <summary>
    /// Describes the objects picked in the active drawing. When selectAllForDebug is true it uses
    /// SelectAll. Otherwise it takes the pickfirst (implied) selection and, if that is empty, can
    /// prompt the user.
    /// </summary>
    private Dictionary<string, object> DebugSelectionTypes(Dictionary<string, object?> payload)
    {
        var doc = RequireDocument();
        Autodesk.AutoCAD.EditorInput.PromptSelectionResult result;
        if (payload.ContainsKey("selectAllForDebug") && Convert.ToBoolean(payload["selectAllForDebug"], CultureInfo.InvariantCulture))
        {
            result = doc.Editor.SelectAll();
        }
        else
        {
            result = doc.Editor.SelectImplied();
        }

        if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            // A missing "interactive" flag counts as true, so the user is prompted unless the
            // caller explicitly passes false.
            var interactive = !payload.ContainsKey("interactive") || Convert.ToBoolean(payload["interactive"], CultureInfo.InvariantCulture);
            if (interactive)
            {
                var options = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect CAD objects to diagnose: ",
                };
                result = doc.Editor.GetSelection(options);
            }
        }

        var entities = new List<Dictionary<string, object>>();
        if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (Autodesk.AutoCAD.EditorInput.SelectedObject selected in result.Value)
            {
                if (selected is null)
                {
                    continue;
                }
                // Objects that are erased or are not entities are skipped, so selectedCount may be
                // less than the number of picked ids.
                var entity = tr.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                if (entity is null)
                {
                    continue;
                }
                entities.Add(DescribeEntity(entity, tr));
            }
            tr.Commit();
        }

        return Ok(new Dictionary<string, object?>
        {
            ["selectedCount"] = entities.Count,
            ["entities"] = entities,
            ["selectionMode"] = result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK ? "selection" : "none",
        });
    }

    /// <summary>
    /// Defines the block blockName, or reuses it when it exists, holding one closed width x depth
    /// rectangle with its lower-left corner at the block origin, and inserts it untagged at origin.
    /// </summary>
    private Dictionary<string, object> DebugCreateBlockRect(Dictionary<string, object?> payload)
    {
        var doc = RequireDocument();
        var blockName = GetString(payload, "blockName");
        if (string.IsNullOrEmpty(blockName))
        {
            blockName = "WH_DEBUG_RECT";
        }
        var layer = DebugLayer(payload);
        var origin = GetNumberList(payload, "origin");
        var handles = AppendDebugEntities(doc, layer, (db, tr) =>
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!blockTable.Has(blockName))
            {
                var block = new BlockTableRecord { Name = blockName };
                blockTable.UpgradeOpen();
                blockTable.Add(block);
                tr.AddNewlyCreatedDBObject(block, true);
                var rectangle = new Polyline();
                foreach (var corner in DebugRectangleCorners(payload, 0, 0))
                {
                    rectangle.AddVertexAt(rectangle.NumberOfVertices, corner, 0, 0, 0);
                }
                rectangle.Closed = true;
                block.AppendEntity(rectangle);
                tr.AddNewlyCreatedDBObject(rectangle, true);
            }
            return new List<Entity> { new BlockReference(new Point3d(origin[0], origin[1], 0), blockTable[blockName]) };
        });
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已创建调试块参照矩形",
            ["document"] = Path.GetFileName(doc.Name),
            ["blockName"] = blockName,
            ["layer"] = layer,
            ["handle"] = handles[0],
        });
    }

    /// <summary>
    /// Draws the width x depth rectangle from origin as four separate untagged lines.
    /// </summary>
    private Dictionary<string, object> DebugCreateLooseRectLines(Dictionary<string, object?> payload)
    {
        var doc = RequireDocument();
        var layer = DebugLayer(payload);
        var origin = GetNumberList(payload, "origin");
        var corners = DebugRectangleCorners(payload, origin[0], origin[1]);
        var handles = AppendDebugEntities(doc, layer, (db, tr) => Enumerable.Range(0, 4)
            .Select(index => (Entity)new Line(
                new Point3d(corners[index].X, corners[index].Y, 0),
                new Point3d(corners[(index + 1) % 4].X, corners[(index + 1) % 4].Y, 0)))
            .ToList());
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已创建调试散线矩形",
            ["document"] = Path.GetFileName(doc.Name),
            ["layer"] = layer,
            ["handles"] = handles,
        });
    }

    /// <summary>
    /// Draws a circle of radius around center as its two untagged half arcs.
    /// </summary>
    private Dictionary<string, object> DebugCreateLooseTwoArcContour(Dictionary<string, object?> payload)
    {
        var doc = RequireDocument();
        var layer = DebugLayer(payload);
        var center = GetNumberList(payload, "center");
        var radius = payload.ContainsKey("radius") ? GetDouble(payload, "radius") : 200.0;
        var point = new Point3d(center[0], center[1], 0);
        var handles = AppendDebugEntities(doc, layer, (db, tr) => new List<Entity>
        {
            new Arc(point, radius, 0, Math.PI),
            new Arc(point, radius, Math.PI, 2 * Math.PI),
        });
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已创建调试双圆弧轮廓",
            ["document"] = Path.GetFileName(doc.Name),
            ["layer"] = layer,
            ["handles"] = handles,
        });
    }

    /// <summary>
    /// Erases every model-space object on layer, which is unlocked first. With no layer given,
    /// nothing matches.
    /// </summary>
    private Dictionary<string, object> DebugClearLayer(Dictionary<string, object?> payload)
    {
        var doc = RequireDocument();
        var layer = GetString(payload, "layer");
        var db = doc.Database;
        var count = 0;
        using (var docLock = doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            if (!string.IsNullOrEmpty(layer))
            {
                SetLayerLocked(db, tr, layer, false);
                foreach (var entity in ModelSpaceEntities(db, tr))
                {
                    if (string.Equals(entity.Layer, layer, StringComparison.OrdinalIgnoreCase))
                    {
                        entity.UpgradeOpen();
                        entity.Erase();
                        count++;
                    }
                }
            }
            tr.Commit();
        }
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已清理调试图层对象",
            ["document"] = Path.GetFileName(doc.Name),
            ["layer"] = layer,
            ["deletedEntities"] = count,
        });
    }

    /// <summary>
    /// Erases the board's tagged objects whose role is listed in roles, as a user deleting its
    /// outline would; the work-area layer is unlocked first, as ClearSession does.
    /// </summary>
    private Dictionary<string, object> DebugEraseTaggedRoles(Dictionary<string, object?> payload)
    {
        var roles = (GetRawList(payload, "roles", "BAD_PAYLOAD") ?? new List<object>())
            .Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))
            .ToList();
        var count = 0;
        var doc = ForTaggedDebugEntities(payload, roles.Contains, (db, tr, entities) =>
        {
            SetLayerLocked(db, tr, "WH_BOARD_WORKAREA", false);
            foreach (var entity in entities)
            {
                entity.UpgradeOpen();
                entity.Erase();
            }
            count = entities.Count;
        });
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已删除调试指定角色标记对象",
            ["document"] = Path.GetFileName(doc.Name),
            ["boardId"] = CoerceJsonId(GetString(payload, "boardId")),
            ["faceBoardId"] = CoerceJsonId(GetString(payload, "faceBoardId")),
            ["roles"] = roles,
            ["deletedTaggedEntities"] = count,
        });
    }

    /// <summary>
    /// Copies in place, xdata included, each of the board's tagged objects whose role equals role
    /// (default "outer"), as a user copying an outline onto itself would.
    /// </summary>
    private Dictionary<string, object> DebugDuplicateTaggedRole(Dictionary<string, object?> payload)
    {
        var role = GetString(payload, "role");
        if (string.IsNullOrEmpty(role))
        {
            role = "outer";
        }
        var handles = new List<object>();
        var doc = ForTaggedDebugEntities(payload, item => item == role, (db, tr, entities) =>
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (var entity in entities)
            {
                var copy = (Entity)entity.Clone();
                modelSpace.AppendEntity(copy);
                tr.AddNewlyCreatedDBObject(copy, true);
                handles.Add(copy.Handle.ToString());
            }
        });
        return Ok(new Dictionary<string, object?>
        {
            ["message"] = "已复制调试指定角色标记对象",
            ["document"] = Path.GetFileName(doc.Name),
            ["role"] = role,
            ["duplicatedEntities"] = handles.Count,
            ["handles"] = handles,
        });
    }

    /// <summary>
    /// Runs action, in a locked document and one transaction, on the model-space objects tagged
    /// for the payload's boardId, faceBoardId and optional sessionId whose role passes roleMatches.
    /// The drawing is the one FindDocumentForScope finds, else the active one, and is returned.
    /// </summary>
    private Autodesk.AutoCAD.ApplicationServices.Document ForTaggedDebugEntities(
        Dictionary<string, object?> payload,
        Func<string, bool> roleMatches,
        Action<Database, Transaction, List<Entity>> action)
    {
        var boardId = GetString(payload, "boardId");
        var faceBoardId = GetString(payload, "faceBoardId");
        var sessionId = GetString(payload, "sessionId");
        var doc = FindDocumentForScope(boardId, faceBoardId, sessionId) ?? RequireDocument();
        var db = doc.Database;
        using var docLock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var matches = ModelSpaceEntities(db, tr)
            .Where(entity =>
            {
                var tag = GetXData(entity);
                return TagMatches(tag, boardId, faceBoardId, sessionId) && roleMatches(tag.ContainsKey("role") ? tag["role"] : string.Empty);
            })
            .ToList();
        action(db, tr, matches);
        tr.Commit();
        return doc;
    }

    /// <summary>
    /// Appends the entities that create makes to the model space of doc on layer, created if it is
    /// missing, in a locked document and one transaction, and returns their handles.
    /// </summary>
    private static List<object> AppendDebugEntities(
        Autodesk.AutoCAD.ApplicationServices.Document doc,
        string layer,
        Func<Database, Transaction, List<Entity>> create)
    {
        var db = doc.Database;
        using var docLock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        EnsureLayer(db, tr, layer, 7);
        var entities = create(db, tr);
        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var handles = new List<object>();
        foreach (var entity in entities)
        {
            entity.Layer = layer;
            modelSpace.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            handles.Add(entity.Handle.ToString());
        }
        tr.Commit();
        return handles;
    }

    /// <summary>
    /// The layer the debug creators draw on; "0" when none is given.
    /// </summary>
    private static string DebugLayer(Dictionary<string, object?> payload)
    {
        var layer = GetString(payload, "layer");
        return string.IsNullOrEmpty(layer) ? "0" : layer;
    }

    /// <summary>
    /// The corners, counterclockwise from (x, y), of the width x depth rectangle (600 x 400 when
    /// not given).
    /// </summary>
    private static Point2d[] DebugRectangleCorners(Dictionary<string, object?> payload, double x, double y)
    {
        var width = payload.ContainsKey("width") ? GetDouble(payload, "width") : 600.0;
        var depth = payload.ContainsKey("depth") ? GetDouble(payload, "depth") : 400.0;
        return new[] { new Point2d(x, y), new Point2d(x + width, y), new Point2d(x + width, y + depth), new Point2d(x, y + depth) };
    }

    /// <summary>
    /// Explodes the entity one level and reads each child as DescribeEntity reads an entity; the
    /// children are disposed afterwards. Null means the entity cannot be exploded.
    /// </summary>
    private static List<Dictionary<string, object>>? DescribeExplode(Entity entity)
    {
        using var objects = new DBObjectCollection();
        try
        {
            entity.Explode(objects);
        }
        catch
        {
            return null;
        }
        var children = new List<Dictionary<string, object>>();
        foreach (DBObject obj in objects)
        {
            using (obj)
            {
                if (obj is Entity child)
                {
                    children.Add(new Dictionary<string, object?>
                    {
                        ["objectName"] = SafeRxClassName(child) ?? child.GetType().Name,
                        ["dotNetType"] = child.GetType().Name,
                        ["dxfName"] = SafeDxfName(child),
                        ["layer"] = child.Layer,
                        ["bounds"] = SafeBounds(child),
                    });
                }
            }
        }
        return children;
    }

    /// <summary>
    /// Builds one entity report. Each property read goes through a helper that returns null or
    /// leaves the field out on failure, so one odd entity never aborts the whole report. Layer lock
    /// state is added only when a transaction is supplied.
    /// </summary>
    private static Dictionary<string, object> DescribeEntity(Entity entity, Transaction? tr = null)
    {
        var data = new Dictionary<string, object?>
        {
            ["objectName"] = SafeRxClassName(entity) ?? entity.GetType().Name,
            ["dotNetType"] = entity.GetType().Name,
            ["dxfName"] = SafeDxfName(entity),
            ["handle"] = entity.Handle.ToString(),
            ["layer"] = entity.Layer,
            ["xdata"] = GetXData(entity),
            ["bounds"] = SafeBounds(entity),
        };
        AddLayerMetadata(data, entity, tr);
        AddCoordinateMetrics(data, entity);
        if (entity is BlockReference block)
        {
            data["blockName"] = SafeBlockName(block);
        }
        AddEntityMetrics(data, entity);
        // Entity kinds on the unsupported list are never exploded. For them explodeSupported stays
        // false and explodeSkipReason explains why.
        var explodeSkipped = IsKnownUnsupportedNonContour(entity);
        var explodeEntities = explodeSkipped ? null : DescribeExplode(entity);
        data["explodeSupported"] = !explodeSkipped && explodeEntities is not null;
        data["explodeSkipped"] = explodeSkipped;
        data["explodeCount"] = explodeEntities?.Count ?? 0;
        data["explodeEntities"] = explodeEntities ?? new List<Dictionary<string, object>>();
        if (explodeSkipped)
        {
            data["explodeSkipReason"] = "unsupported-v1-entity";
        }
        data["parseDiagnostics"] = DescribeParseDiagnostics(entity);
        return data;
    }

    /// <summary>
    /// Runs three independent stages: a direct contour read, contours found after explode, and
    /// assembly of loose segments. Each stage has its own try, so a failure adds to ignoredErrors
    /// and the next stage still runs.
    /// </summary>
    private static Dictionary<string, object> DescribeParseDiagnostics(Entity entity)
    {
        var ignoredErrors = new List<string>();
        var diagnostics = new Dictionary<string, object?>
        {
            ["directContour"] = false,
            ["explodeSupported"] = false,
            ["explodeChildCount"] = 0,
            ["contourCount"] = 0,
            ["looseSegmentCount"] = 0,
            ["assembledContourCount"] = 0,
            ["canImportAsContour"] = false,
            ["reason"] = null,
            ["ignoredErrors"] = ignoredErrors,
        };
        var explodeSkipped = IsKnownUnsupportedNonContour(entity);
        diagnostics["explodeSkipped"] = explodeSkipped;
        var explodeEntities = explodeSkipped ? null : DescribeExplode(entity);
        diagnostics["explodeSupported"] = !explodeSkipped && explodeEntities is not null;
        diagnostics["explodeChildCount"] = explodeEntities?.Count ?? 0;
        try
        {
            var direct = ExportEntity(entity);
            diagnostics["directContour"] = direct is not null;
            // "direct-contour" is set first and kept by the later ??= assignments. A direct read
            // alone does not set canImportAsContour, though, so if no other stage finds contours,
            // the fallback below replaces this reason.
            if (direct is not null)
            {
                diagnostics["reason"] = "direct-contour";
            }
        }
        catch (Exception ex)
        {
            ignoredErrors.Add($"direct contour read failed: {ex.Message}");
        }
        try
        {
            if (!explodeSkipped)
            {
                var contoursFromExplode = ExportEntityContours(entity, 0);
                diagnostics["contourCount"] = contoursFromExplode.Count;
                if (contoursFromExplode.Count > 0)
                {
                    diagnostics["canImportAsContour"] = true;
                    diagnostics["reason"] ??= "contour-after-explode";
                }
            }
        }
        catch (Exception ex)
        {
            ignoredErrors.Add($"contour explode/read failed: {ex.Message}");
        }
        try
        {
            if (!explodeSkipped)
            {
                var looseSegments = EntityToLooseSegments(entity, 0);
                diagnostics["looseSegmentCount"] = looseSegments.Count;
                if (looseSegments.Count > 0)
                {
                    // Loose segments count as importable only after AssembleLooseSegments joins
                    // them into at least one contour. Problems found during assembly are added to
                    // ignoredErrors.
                    var assembled = AssembleLooseSegments(looseSegments, ignoredErrors);
                    diagnostics["assembledContourCount"] = assembled.Count;
                    if (assembled.Count > 0)
                    {
                        diagnostics["canImportAsContour"] = true;
                        diagnostics["reason"] ??= "loose-segment-assembly";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ignoredErrors.Add($"loose segment read failed: {ex.Message}");
        }
        if (!Convert.ToBoolean(diagnostics["canImportAsContour"], CultureInfo.InvariantCulture))
        {
            var rxName = SafeRxClassName(entity) ?? entity.GetType().Name;
            var dxfName = SafeDxfName(entity) ?? string.Empty;
            var looseSegmentCount = Convert.ToInt32(diagnostics["looseSegmentCount"], CultureInfo.InvariantCulture);
            var explodeChildCount = Convert.ToInt32(diagnostics["explodeChildCount"], CultureInfo.InvariantCulture);
            var explodeSupported = Convert.ToBoolean(diagnostics["explodeSupported"], CultureInfo.InvariantCulture);
            // The failure reason is chosen in priority order: skipped kind, then loose segments
            // that did not close, then not explodable, then exploded children with no contour,
            // then a generic fallback.
            if (explodeSkipped)
            {
                diagnostics["reason"] = "unsupported-v1-entity";
                ignoredErrors.Add($"Unsupported v1 entity skipped without explode: {rxName}{(string.IsNullOrEmpty(dxfName) ? string.Empty : " / " + dxfName)}");
            }
            else if (looseSegmentCount > 0)
            {
                diagnostics["reason"] = "open-or-incomplete-loose-segments";
                ignoredErrors.Add("Object has loose segments but they do not form a closed contour");
            }
            else if (!explodeSupported)
            {
                diagnostics["reason"] = "unsupported-entity-cannot-explode";
                ignoredErrors.Add($"Unsupported entity cannot be exploded into supported contour geometry: {rxName}{(string.IsNullOrEmpty(dxfName) ? string.Empty : " / " + dxfName)}");
            }
            else if (explodeChildCount > 0)
            {
                diagnostics["reason"] = "no-supported-contour-after-explode";
                ignoredErrors.Add($"Entity exploded but no supported closed contour was found: {rxName}{(string.IsNullOrEmpty(dxfName) ? string.Empty : " / " + dxfName)}");
            }
            else
            {
                diagnostics["reason"] = "unsupported-entity-no-contour";
                ignoredErrors.Add($"Unsupported entity does not expose supported contour geometry: {rxName}{(string.IsNullOrEmpty(dxfName) ? string.Empty : " / " + dxfName)}");
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// Fills closed, length and area where they can be read. Any exception leaves the fields
    /// already written in place and adds nothing more.
    /// </summary>
    private static void AddEntityMetrics(Dictionary<string, object> data, Entity entity)
    {
        try
        {
            if (entity is Polyline polyline)
            {
                data["closed"] = polyline.Closed;
                data["length"] = Round(polyline.Length);
                // Area has its own try so a failed area read still keeps closed and length.
                try
                {
                    data["area"] = Round(polyline.Area);
                }
                catch
                {
                }
                return;
            }
            if (entity is Circle circle)
            {
                data["radius"] = Round(circle.Radius);
                // Circle values are computed from the radius. For example, radius 2 gives an area
                // and a length of about 12.566 each, before Round.
                data["area"] = Round(Math.PI * circle.Radius * circle.Radius);
                data["length"] = Round(2 * Math.PI * circle.Radius);
                return;
            }
            if (entity is Curve curve)
            {
                try
                {
                    // For other curves, length is the arc distance between start and end
                    // parameters. Abs keeps it positive whatever the sign of the difference.
                    var rawLength = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                    data["length"] = Round(Math.Abs(rawLength));
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds the layer's locked and plottable flags. Without a transaction, or with a null layer id,
    /// it adds nothing.
    /// </summary>
    private static void AddLayerMetadata(Dictionary<string, object> data, Entity entity, Transaction? tr)
    {
        try
        {
            if (tr is null || entity.LayerId.IsNull)
            {
                return;
            }
            var layer = tr.GetObject(entity.LayerId, OpenMode.ForRead, false) as LayerTableRecord;
            if (layer is null)
            {
                return;
            }
            data["layerLocked"] = layer.IsLocked;
            data["layerPlottable"] = layer.IsPlottable;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only lightweight polylines report vertices: coordinateCount is two values (X and Y) per
    /// vertex, so 4 vertices give 8. Every other kind reports 0.
    /// </summary>
    private static void AddCoordinateMetrics(Dictionary<string, object> data, Entity entity)
    {
        try
        {
            if (entity is Polyline polyline)
            {
                data["vertexCount"] = polyline.NumberOfVertices;
                data["coordinateCount"] = polyline.NumberOfVertices * 2;
                return;
            }
            data["coordinateCount"] = 0;
        }
        catch (Exception ex)
        {
            data["coordinateCount"] = 0;
            data["coordinateError"] = ex.Message;
        }
    }

    private static string? SafeDxfName(Entity entity)
    {
        try
        {
            return entity.GetRXClass()?.DxfName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Flags text, splines, ellipses, hatches and dimensions as kinds that are not contours.
    /// Managed types are checked first, then the DXF class name, so wrappers of other classes with
    /// those DXF names are still caught. A null entity returns false.
    /// </summary>
    private static bool IsKnownUnsupportedNonContour(Entity entity)
    {
        if (entity is null)
        {
            return false;
        }
        if (entity is DBText)
        {
            return true;
        }
        if (entity is MText)
        {
            return true;
        }
        if (entity is Spline)
        {
            return true;
        }
        if (entity is Ellipse)
        {
            return true;
        }
        if (entity is Hatch)
        {
            return true;
        }
        if (entity is Dimension)
        {
            return true;
        }
        var dxfName = SafeDxfName(entity);
        if (string.IsNullOrEmpty(dxfName))
        {
            return false;
        }
        switch (dxfName.ToUpperInvariant())
        {
            case "TEXT":
            case "MTEXT":
            case "SPLINE":
            case "ELLIPSE":
            case "HATCH":
            case "DIMENSION":
                return true;
            default:
                return false;
        }
    }

    private static string? SafeRxClassName(Entity entity)
    {
        try
        {
            return entity.GetRXClass()?.Name;
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeBlockName(BlockReference block)
    {
        try
        {
            return block.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a 2D bounding box, dropping Z. Entities whose extents cannot be computed throw here,
    /// and for them the result is null.
    /// </summary>
    private static Dictionary<string, object>? SafeBounds(Entity entity)
    {
        try
        {
            var extents = entity.GeometricExtents;
            return new Dictionary<string, object?>
            {
                ["min"] = new List<object> { Round(extents.MinPoint.X), Round(extents.MinPoint.Y) },
                ["max"] = new List<object> { Round(extents.MaxPoint.X), Round(extents.MaxPoint.Y) },
            };
        }
        catch
        {
            return null;
        }
    }
}
