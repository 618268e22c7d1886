/*
 * Tests the debug routes. Creators draw untagged test geometry, which the tests read back with
 * export-selected. One route describes each selected object and why it can or cannot be imported.
 * Other routes clear a layer, erase some of a board's tagged roles or copy its outline, and the
 * tests check how each change shows up in the exporters.
 */
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace AlraLia.Tests
{
    public class DebugTests
    {
        // Jobs 21 to 23: the untagged test geometry, as export-selected reads it.
        [Fact]
        public void DebugCreatorsDrawWhatExportSelectedReads()
        {
            using (var bridge = new Bridge())
            {
                // The block reference goes on the requested layer at the requested origin, and the
                // handle in the answer finds it in the drawing.
                JsonElement block = bridge.Post("/debug/create-block-rect", new { width = 300, depth = 100, origin = new[] { 50, 60 }, layer = "DBG" });
                Assert.Equal("WH_DEBUG_RECT", block.GetProperty("blockName").GetString());
                var reference = (BlockReference)bridge.Document.Database.TransactionManager.StartTransaction().GetObject(
                    bridge.Document.Editor.FindObjects(block.GetProperty("handle").GetString())[0], OpenMode.ForRead);
                Assert.Equal("DBG", reference.Layer);
                // Export-selected reads the block's rectangle at its own 300 by 100 size.
                JsonElement fromBlock = bridge.Post("/boards/export-selected", new { selectAllForDebug = true }).GetProperty("payload");
                Assert.Equal(new[] { 300.0, 100 }, new[] { fromBlock.GetProperty("width").GetDouble(), fromBlock.GetProperty("depth").GetDouble() });
                Assert.Equal(new[] { 50.0, 60 }, new[] { reference.Position.X, reference.Position.Y });

                // Each creator gets a new active drawing, so earlier geometry does not join the
                // next export.
                Bridge.NewDrawing();
                // With an empty body the lines form a 600 by 400 rectangle, which export-selected
                // chains into a four-segment outer.
                JsonElement lines = bridge.Post("/debug/create-loose-rect-lines", "{}");
                Assert.Equal(4, lines.GetProperty("handles").GetArrayLength());
                JsonElement fromLines = bridge.Post("/boards/export-selected", new { selectAllForDebug = true }).GetProperty("payload");
                Assert.Equal(new[] { 600.0, 400 }, new[] { fromLines.GetProperty("width").GetDouble(), fromLines.GetProperty("depth").GetDouble() });
                Assert.Equal(4, fromLines.GetProperty("outer").GetProperty("segments").GetArrayLength());

                Bridge.NewDrawing();
                bridge.Post("/debug/create-loose-two-arc-contour", new { center = new[] { 1000, 0 }, radius = 50 });
                JsonElement fromArcs = bridge.Post("/boards/export-selected", new { selectAllForDebug = true }).GetProperty("payload");
                // Two half-circles of radius 50 about (1000,0) come back shifted by (-950,-50),
                // the lower left corner of their bounds, so the centre reads (50,50). Each arc
                // keeps angle 180, and they chain head to tail through (0,50) and (100,50).
                Assert.Equal(
                    "[{\"type\":\"arc\",\"start\":[100,50],\"end\":[0,50],\"center\":[50,50],\"angle\":180},{\"type\":\"arc\",\"start\":[0,50],\"end\":[100,50],\"center\":[50,50],\"angle\":180}]",
                    fromArcs.GetProperty("outer").GetProperty("segments").GetRawText());
            }
        }

        // Job 20: each selected object described, with why it can or cannot be imported.
        [Fact]
        public void SelectionTypesDescribesAndDiagnosesEachObject()
        {
            using (var bridge = new Bridge())
            {
                var square = new Polyline();
                square.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                // Bulge 1 turns the side from (10,0) to (10,10) into a half-circle of radius 5
                // about (10,5), which reaches x 15. That gives the exploded arc's bounds: min
                // (10,0), max (15,10).
                square.AddVertexAt(1, new Point2d(10, 0), 1, 0, 0);
                square.AddVertexAt(2, new Point2d(10, 10), 0, 0, 0);
                square.Closed = true;
                bridge.Draw(square, new Line(new Point3d(0, 0, 0), new Point3d(5, 5, 0)), new MText());
                JsonElement[] entities = bridge.Post("/debug/selection-types", new { selectAllForDebug = true }).GetProperty("entities").EnumerateArray().ToArray();
                Assert.Equal(new[] { "AcDbPolyline", "AcDbLine", "AcDbMText" }, entities.Select(item => item.GetProperty("objectName").GetString()));
                Assert.Equal("[\"LINE\",\"ARC\",\"LINE\"]", JsonSerializer.Serialize(entities[0].GetProperty("explodeEntities").EnumerateArray().Select(item => item.GetProperty("dxfName").GetString())));
                Assert.Equal("{\"min\":[10,0],\"max\":[15,10]}", entities[0].GetProperty("explodeEntities")[1].GetProperty("bounds").GetRawText());
                // The closed polyline parses directly, the single line is an open loose piece, and
                // MText is not supported. Only the polyline explodes, into three children.
                Assert.Equal(new[] { "direct-contour", "open-or-incomplete-loose-segments", "unsupported-v1-entity" },
                    entities.Select(item => item.GetProperty("parseDiagnostics").GetProperty("reason").GetString()));
                Assert.Equal(new[] { true, false, false }, entities.Select(item => item.GetProperty("explodeSupported").GetBoolean()));
                Assert.Equal(new[] { 3, 0, 0 }, entities.Select(item => item.GetProperty("parseDiagnostics").GetProperty("explodeChildCount").GetInt32()));
            }
        }

        // Jobs 24 and 25: a layer cleared, and a board's outline erased as a user would, after
        // which export-by-tag answers with the stale cached payload.
        [Fact]
        public void ErasingALayerOrABoardsRolesLeavesTheStalePayload()
        {
            using (var bridge = new Bridge())
            {
                bridge.Post("/debug/create-loose-rect-lines", new { layer = "DBG" });
                // Locks the layer before it is cleared.
                SetLayerLocked(bridge, "DBG");
                // With no layer named, nothing is deleted. Naming the layer in lower case still
                // finds DBG and removes all four lines, although the layer is locked.
                Assert.Equal(0, bridge.Post("/debug/clear-layer", "{}").GetProperty("deletedEntities").GetInt32());
                Assert.Equal(4, bridge.Post("/debug/clear-layer", new { layer = "dbg" }).GetProperty("deletedEntities").GetInt32());
                Assert.Equal("NO_VALID_CONTOUR", bridge.Post("/boards/export-all", "", 400).GetProperty("code").GetString());

                bridge.Post("/boards/upsert", Bridge.Board(7, 2, 640, 480));
                JsonElement erased = bridge.Post("/debug/erase-tagged-roles", new { boardId = 7, faceBoardId = 2, roles = new[] { "outer", "inner:0", "workarea" } });
                // Seven of the eight tagged objects a board has after an upsert go with these
                // three roles.
                Assert.Equal(7, erased.GetProperty("deletedTaggedEntities").GetInt32());
                JsonElement stale = bridge.Post("/boards/export-by-tag", new { boardId = 7, faceBoardId = 2 });
                // With its outline gone the board is waiting, and export-by-tag answers with the
                // payload cached at the upsert, flagged stale. Its second segment still ends at
                // the far corner (640,480).
                Assert.True(stale.GetProperty("waiting").GetBoolean());
                Assert.True(stale.GetProperty("payload").GetProperty("meta").GetProperty("stale").GetBoolean());
                Assert.Equal("[640,480]", stale.GetProperty("payload").GetProperty("outer").GetProperty("segments")[1].GetProperty("end").GetRawText());
            }
        }

        // Job 26: an outline copied onto itself, which the exporters drop as a duplicate.
        [Fact]
        public void DuplicatedOutlineIsDroppedOnExport()
        {
            using (var bridge = new Bridge())
            {
                bridge.Post("/boards/upsert", Bridge.Board(8, 1, 500, 300));
                JsonElement copied = bridge.Post("/debug/duplicate-tagged-role", new { boardId = 8, faceBoardId = 1 });
                // One copy of the outer is added on top of the original.
                Assert.Equal(1, copied.GetProperty("duplicatedEntities").GetInt32());
                Assert.Equal("outer", copied.GetProperty("role").GetString());

                JsonElement payload = bridge.Post("/boards/export-by-tag", new { boardId = 8, faceBoardId = 1 }).GetProperty("payload");
                // The copy is dropped as a duplicate, so the board keeps just its one inner, and
                // the skip is listed in meta.ignoredErrors.
                Assert.Equal(1, payload.GetProperty("inners").GetArrayLength());
                Assert.Contains("Skipped duplicate contour", payload.GetProperty("meta").GetProperty("ignoredErrors").EnumerateArray().Select(item => item.GetString()));
                JsonElement selected = bridge.Post("/boards/export-selected-batch", new { selectAllForDebug = true });
                // Selecting everything yields one board with one inner, so the copy is neither a
                // second board nor a hole.
                Assert.Equal(1, selected.GetProperty("itemCount").GetInt32());
                Assert.Equal(1, selected.GetProperty("items")[0].GetProperty("payload").GetProperty("inners").GetArrayLength());
            }
        }

        /// <summary>
        /// Commits the lock so the later clear-layer request sees it.
        /// </summary>
        private static void SetLayerLocked(Bridge bridge, string name)
        {
            using (Transaction tr = bridge.Document.Database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(bridge.Document.Database.LayerTableId, OpenMode.ForRead);
                ((LayerTableRecord)tr.GetObject(layers[name], OpenMode.ForWrite)).IsLocked = true;
                tr.Commit();
            }
        }
    }
}
