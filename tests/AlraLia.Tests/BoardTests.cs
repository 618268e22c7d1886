/*
 * Drives the bridge's board routes over HTTP and checks the JSON they answer. Each test opens a
 * Bridge, then writes boards built by Bridge.Board and Bridge.Batch, or draws untagged entities
 * straight into the drawing. The writing routes tag what they draw, so export-by-tag, the session
 * routes and clear-session can find it again. Export-selected, export-selected-batch and
 * export-all instead rebuild contours from untagged geometry. Requests act on the active drawing,
 * so after Bridge.NewDrawing they reach the new, empty one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlraLia.Tests
{
    public class BoardTests
    {
        /// <summary>
        /// An 800 by 400 outline whose right side is a 180-degree arc about (800,200). It is a
        /// field so the test can compare the exported segments with JsonSerializer.Serialize of the
        /// same objects. That comparison holds only if segment order, direction and number format
        /// all survive the round trip.
        /// </summary>
        private static readonly object[] ArcOuter =
        {
            Bridge.Line(0, 0, 800, 0),
            new { type = "arc", start = new[] { 800.0, 0 }, end = new[] { 800.0, 400 }, center = new[] { 800.0, 200 }, angle = 180.0 },
            Bridge.Line(800, 400, 0, 400),
            Bridge.Line(0, 400, 0, 0)
        };

        /// <summary>
        /// The -90-degree arc makes this loop clockwise, and the comparison below shows the
        /// exporter returns it as written rather than reversed.
        /// </summary>
        private static readonly object[] ClockwiseInner =
        {
            Bridge.Line(100, 100, 100, 200),
            new { type = "arc", start = new[] { 100.0, 200 }, end = new[] { 200.0, 100 }, center = new[] { 100.0, 100 }, angle = -90.0 },
            Bridge.Line(200, 100, 100, 100)
        };

        // Job 11, with job 16: a board written and read back by its tag, then replaced.
        [Fact]
        public void UpsertWritesTheBoardThatExportByTagReadsBack()
        {
            using (var bridge = new Bridge())
            {
                var board = Bridge.Board(12, "F3", 800, 400);
                board["outer"] = Bridge.Contour(ArcOuter);
                board["inners"] = new[] { Bridge.Contour(ClockwiseInner) };
                JsonElement written = bridge.Post("/boards/upsert", board);
                Assert.Equal(bridge.Document.Name, written.GetProperty("document").GetString());
                // The Bridge's drawing is new and empty, so the upsert writes into it and, with
                // nothing tagged yet, deletes nothing.
                Assert.False(written.GetProperty("prepareDocument").GetProperty("createdNewDocument").GetBoolean());
                Assert.Equal(0, written.GetProperty("deletedTaggedEntities").GetInt32());
                Assert.True(written.GetProperty("zoomExtents").GetBoolean());
                ViewTableRecord view = bridge.Document.Editor.GetCurrentView();
                // The view must show more than the board plus 400 on each side: over 800 + 2 × 400
                // = 1600 wide and 400 + 2 × 400 = 1200 high. That is the work area size the batch
                // test expects for a board of this size.
                Assert.True(view.Width > 800 + 2 * 400 && view.Height > 400 + 2 * 400);

                JsonElement payload = bridge.Post("/boards/export-by-tag", new { boardId = 12, faceBoardId = "F3" }).GetProperty("payload");
                Assert.Equal(JsonSerializer.Serialize(ArcOuter), payload.GetProperty("outer").GetProperty("segments").GetRawText());
                Assert.Equal(JsonSerializer.Serialize(ClockwiseInner), payload.GetProperty("inners")[0].GetProperty("segments").GetRawText());
                Assert.Equal(12, payload.GetProperty("boardId").GetInt32());
                Assert.Equal("cad-tag", payload.GetProperty("source").GetString());

                // The outer, the inner, the frame with its four labels, and the mark.
                Assert.Equal(8, bridge.Post("/boards/upsert", Bridge.Board(12, "F3", 300, 200)).GetProperty("deletedTaggedEntities").GetInt32());
                // The second upsert replaced the first board, so the read-back has the new width
                // and Bridge.Board's default circle as its inner instead of ClockwiseInner.
                payload = bridge.Post("/boards/export-by-tag", new { boardId = 12, faceBoardId = "F3" }).GetProperty("payload");
                Assert.Equal(300, payload.GetProperty("width").GetDouble());
                Assert.Equal("circle", payload.GetProperty("inners")[0].GetProperty("segments")[0].GetProperty("type").GetString());
            }
        }

        // A drawing with objects that are not this board's own is left alone for a new one.
        [Fact]
        public void UpsertOpensANewDrawingWhenTheCurrentOneHoldsForeignObjects()
        {
            using (var bridge = new Bridge())
            {
                bridge.Draw(new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
                // The untagged Line counts as pollution, so the upsert leaves this drawing alone,
                // opens a new active one and reports the reason.
                JsonElement first = bridge.Post("/boards/upsert", Bridge.Board(1, 1, 600, 400)).GetProperty("prepareDocument");
                Assert.True(first.GetProperty("createdNewDocument").GetBoolean());
                Assert.Equal("存在未标记对象 Line on 0", first.GetProperty("pollution")[0].GetString());
                string created = first.GetProperty("document").GetString();
                Assert.NotEqual(bridge.Document.Name, created);
                Assert.Equal(created, Application.DocumentManager.MdiActiveDocument.Name);

                // The new drawing holds only this board's own objects, so it is reused.
                JsonElement again = bridge.Post("/boards/upsert", Bridge.Board(1, 1, 600, 400)).GetProperty("prepareDocument");
                Assert.False(again.GetProperty("createdNewDocument").GetBoolean());
                Assert.Equal(created, again.GetProperty("document").GetString());

                // Another board's tagged objects count as pollution too, so board 2 gets a drawing
                // of its own.
                JsonElement other = bridge.Post("/boards/upsert", Bridge.Board(2, 1, 600, 400)).GetProperty("prepareDocument");
                Assert.True(other.GetProperty("createdNewDocument").GetBoolean());
                Assert.Equal("存在其他板件对象 boardId=1 faceBoardId=1", other.GetProperty("pollution")[0].GetString());
            }
        }

        // Job 12: boards laid out in rows of work areas, wrapping past x = 12000.
        [Fact]
        public void BatchUpsertLaysBoardsOutInRows()
        {
            using (var bridge = new Bridge())
            {
                // Board 2 uses the wrapper form, with ids outside and a payload whose ids are
                // null; the read-back below shows the wrapper's ids are the ones stored.
                JsonElement batch = bridge.Post("/boards/batch-upsert", Bridge.Batch(
                    "batch-1",
                    Bridge.Board(1, 1, 800, 400),
                    new { boardId = 2, faceBoardId = 1, payload = Bridge.Board(null, null, 1000, 500) },
                    Bridge.Board(3, 1, 5000, 100)));
                Assert.Equal("batch-1", batch.GetProperty("sessionId").GetString());
                JsonElement[] items = batch.GetProperty("items").EnumerateArray().ToArray();
                // The expected values fit work areas placed left to right 600 apart. The first is
                // 1600 wide at x 0 with the board at (400,400). The second is 2000 wide from x
                // 2200, with origin 2200 + 500 = 2700. A third, 9000 wide, would end at 4800 +
                // 9000 = 13800, past 12000. So it starts a new row at y 1500 + 600 = 2100, with
                // origin (0 + 2000, 2100 + 2000).
                Assert.Equal(new[] { "[400,400]", "[2700,500]", "[2000,4100]" }, items.Select(item => item.GetProperty("origin").GetRawText()));
                Assert.Equal(new[] { 1600.0, 2000, 9000 }, items.Select(item => item.GetProperty("layoutSize").GetProperty("workareaWidth").GetDouble()));
                Assert.Equal(new[] { 1200.0, 1500, 4100 }, items.Select(item => item.GetProperty("layoutSize").GetProperty("workareaHeight").GetDouble()));

                JsonElement second = bridge.Post("/boards/export-by-tag", new { boardId = 2, faceBoardId = 1, sessionId = "batch-1" }).GetProperty("payload");
                Assert.Equal(1000, second.GetProperty("width").GetDouble());
                Assert.Equal("batch-1", second.GetProperty("meta").GetProperty("sessionId").GetString());
            }
        }

        // Jobs 9, 10, 17 and 18: the session of a batch, listed and exported.
        [Fact]
        public void SessionRoutesListAndExportTheBatch()
        {
            using (var bridge = new Bridge())
            {
                bridge.Post("/boards/batch-upsert", Bridge.Batch("batch-2", Bridge.Board(1, 1, 800, 400), Bridge.Board(2, 1, 600, 300)));

                JsonElement active = bridge.Get("/sessions/active-document");
                Assert.Equal(1, active.GetProperty("sessionCount").GetInt32());
                JsonElement session = active.GetProperty("activeSession");
                Assert.Equal("batch-2", session.GetProperty("sessionId").GetString());
                Assert.Equal("batch", session.GetProperty("mode").GetString());
                Assert.Equal(2, session.GetProperty("boardCount").GetInt32());

                // Single picks this Bridge's drawing out of every drawing open in the shared
                // application.
                JsonElement documents = bridge.Get("/sessions/documents");
                Assert.Equal(bridge.Document.Name, documents.GetProperty("activeDocument").GetString());
                JsonElement mine = documents.GetProperty("documents").EnumerateArray().Single(item => item.GetProperty("document").GetString() == bridge.Document.Name);
                Assert.Equal("batch-2", mine.GetProperty("sessions")[0].GetProperty("sessionId").GetString());

                // Statuses come back in request order, all in one 200 response: board 2 exists
                // ("ok"), board 9 was never written ("waiting"), and the entry without faceBoardId
                // is an "error".
                JsonElement exported = bridge.Post("/boards/batch-export-by-session", new
                {
                    sessionId = "batch-2",
                    boards = new object[] { new { boardId = 2, faceBoardId = 1 }, new { boardId = 9, faceBoardId = 1 }, new { boardId = 1 } }
                });
                Assert.Equal(bridge.Document.Name, exported.GetProperty("document").GetString());
                JsonElement[] items = exported.GetProperty("items").EnumerateArray().ToArray();
                Assert.Equal(new[] { "ok", "waiting", "error" }, items.Select(item => item.GetProperty("status").GetString()));
                Assert.Equal(600, items[0].GetProperty("payload").GetProperty("width").GetDouble());

                JsonElement activeExport = bridge.Post("/sessions/export-active", "{}");
                Assert.Equal("wh.board-session-export.v1", activeExport.GetProperty("schema").GetString());
                Assert.Equal("batch", activeExport.GetProperty("mode").GetString());
                // The widths are sorted first, so the check does not depend on the order
                // export-active lists the boards in.
                Assert.Equal(new[] { 800.0, 600 }, activeExport.GetProperty("items").EnumerateArray()
                    .Select(item => item.GetProperty("payload").GetProperty("width").GetDouble()).OrderByDescending(width => width));
            }
        }

        // Job 19: one board's tagged objects, then a whole session's.
        [Fact]
        public void ClearSessionErasesABoardOrASession()
        {
            using (var bridge = new Bridge())
            {
                bridge.Post("/boards/batch-upsert", Bridge.Batch("batch-3", Bridge.Board(1, 1, 800, 400), Bridge.Board(2, 1, 600, 300)));
                // Once board 1's eight tagged objects are gone, export-by-tag for it reports
                // stale.
                JsonElement board = bridge.Post("/boards/clear-session", new { boardId = 1, faceBoardId = 1 });
                Assert.Equal(8, board.GetProperty("deletedTaggedEntities").GetInt32());
                Assert.True(bridge.Post("/boards/export-by-tag", new { boardId = 1, faceBoardId = 1 }).GetProperty("stale").GetBoolean());
                // Clearing by sessionId removes board 2's eight objects and the session itself.
                Assert.Equal(8, bridge.Post("/boards/clear-session", new { sessionId = "batch-3" }).GetProperty("deletedTaggedEntities").GetInt32());
                Assert.Equal(0, bridge.Get("/sessions/active-document").GetProperty("sessionCount").GetInt32());
            }
        }

        // Job 16: untagged contours join the board only inside its work area.
        [Fact]
        public void ExportByTagTakesUntaggedContoursInsideTheWorkAreaOnly()
        {
            using (var bridge = new Bridge())
            {
                bridge.Post("/boards/upsert", Bridge.Board(5, 1, 800, 400));
                // All untagged: the circle at (600,200) lies inside the work area, while the
                // circle at (5000,5000) and the line at x 9000 lie outside it. The two lines
                // between (300,300) and (500,300) are one piece drawn both ways.
                bridge.Draw(
                    new Circle { Center = new Point3d(600, 200, 0), Radius = 40 },
                    new Circle { Center = new Point3d(5000, 5000, 0), Radius = 40 },
                    new Line(new Point3d(300, 300, 0), new Point3d(500, 300, 0)),
                    new Line(new Point3d(500, 300, 0), new Point3d(300, 300, 0)),
                    new Line(new Point3d(9000, 0, 0), new Point3d(9100, 0, 0)));
                JsonElement payload = bridge.Post("/boards/export-by-tag", new { boardId = 5, faceBoardId = 1 }).GetProperty("payload");
                // Only the board's own circle and the circle inside the work area become inners;
                // the rest are reported in meta.ignoredErrors instead of failing the export.
                Assert.Equal(new[] { "[100,100]", "[600,200]" }, payload.GetProperty("inners").EnumerateArray()
                    .Select(inner => inner.GetProperty("segments")[0].GetProperty("center").GetRawText()));
                string[] ignored = payload.GetProperty("meta").GetProperty("ignoredErrors").EnumerateArray().Select(item => item.GetString()).ToArray();
                Assert.Contains("跳过工作区外轮廓", ignored);
                Assert.Contains("跳过工作区外片段", ignored);
                // One of the opposite lines is dropped as a duplicate, and the one left cannot
                // close, so it is skipped as an open chain of one piece.
                Assert.Contains("跳过重复散段", ignored);
                Assert.Contains("跳过未闭合散段链，片段数=1", ignored);
            }
        }

        // Jobs 13 and 15: the pickfirst set, then the selection prompt, then every object.
        [Fact]
        public void ExportSelectedReadsThePickedObjects()
        {
            using (var bridge = new Bridge())
            {
                string[] handles = bridge.Draw(
                    CreateRectangle(0, 0, 300, 200),
                    new Circle { Center = new Point3d(100, 100, 0), Radius = 20 },
                    CreateRectangle(1000, 0, 500, 500));
                // The first rectangle and the circle form the pickfirst set, found by their
                // handles, which export-selected reads without prompting.
                bridge.Document.Editor.SetImpliedSelection(bridge.Document.Editor.FindObjects(handles[0] + " " + handles[1]));
                JsonElement picked = bridge.Post("/boards/export-selected", "{}");
                Assert.Equal(2, picked.GetProperty("selectedCount").GetInt32());
                Assert.Equal(300, picked.GetProperty("payload").GetProperty("width").GetDouble());
                Assert.Equal("[100,100]", picked.GetProperty("payload").GetProperty("inners")[0].GetProperty("segments")[0].GetProperty("center").GetRawText());

                // With the pickfirst set empty the route prompts instead. The SelectionPrompt hook
                // stands in for the user: it records the prompt text and answers with the third
                // handle.
                bridge.Document.Editor.SetImpliedSelection(new ObjectId[0]);
                string prompt = null;
                Editor.SelectionPrompt = message =>
                {
                    prompt = message;
                    return handles[2];
                };
                try
                {
                    Assert.Equal(500, bridge.Post("/boards/export-selected", "{}").GetProperty("payload").GetProperty("width").GetDouble());
                    Assert.Equal("\nSelect CAD board contours to export: ", prompt);
                    // With interactive false and nothing pre-selected, the route answers 400
                    // rather than using the prompt.
                    Assert.Equal("NO_SELECTION", bridge.Post("/boards/export-selected", new { interactive = false }, 400).GetProperty("code").GetString());
                }
                finally
                {
                    // The hook is static, so finally clears it even when an assertion fails,
                    // keeping it out of later tests.
                    Editor.SelectionPrompt = null;
                }
                Assert.Equal(3, bridge.Post("/boards/export-selected", new { selectAllForDebug = true, interactive = false }).GetProperty("selectedCount").GetInt32());

                // The 500-wide rectangle becomes the outer, and the other rectangle and the circle
                // come back as its two inners.
                JsonElement all = bridge.Post("/boards/export-all", "").GetProperty("payload");
                Assert.Equal(500, all.GetProperty("width").GetDouble());
                Assert.Equal(2, all.GetProperty("inners").GetArrayLength());
                Bridge.NewDrawing();
                Assert.Equal("NO_VALID_CONTOUR", bridge.Post("/boards/export-all", "", 400).GetProperty("code").GetString());
            }
        }

        // Loose lines and arcs are chained into closed contours whatever their direction.
        [Fact]
        public void LoosePiecesChainIntoAClosedContour()
        {
            using (var bridge = new Bridge())
            {
                // The line and the arc of radius 100 about (100,0), from angle 0 to π, both run
                // from (200,0) to (0,0). The other two lines meet at (600,0) and leave their chain
                // open.
                bridge.Draw(
                    new Line(new Point3d(200, 0, 0), new Point3d(0, 0, 0)),
                    new Arc(new Point3d(100, 0, 0), 100, 0, System.Math.PI),
                    new Line(new Point3d(500, 0, 0), new Point3d(600, 0, 0)),
                    new Line(new Point3d(600, 50, 0), new Point3d(600, 0, 0)));
                JsonElement payload = bridge.Post("/boards/export-selected", new { selectAllForDebug = true }).GetProperty("payload");
                // The chain follows the line to (0,0), then walks the arc from its end back to
                // (200,0). So the arc is reversed and its angle comes out as -180 instead of 180.
                Assert.Equal(
                    "[{\"type\":\"line\",\"start\":[200,0],\"end\":[0,0]},{\"type\":\"arc\",\"start\":[0,0],\"end\":[200,0],\"center\":[100,0],\"angle\":-180}]",
                    payload.GetProperty("outer").GetProperty("segments").GetRawText());
                Assert.Contains("跳过未闭合散段链，片段数=2", payload.GetProperty("meta").GetProperty("ignoredErrors").EnumerateArray().Select(item => item.GetString()));
            }
        }

        // Job 14: tagged boards by their tags, untagged contours nested into faces.
        [Fact]
        public void ExportSelectedBatchGivesOneItemPerBoard()
        {
            using (var bridge = new Bridge())
            {
                // Untagged squares far from the batch: 1000 at (20000,0), 200 at (20100,100), 950
                // at (20000,0) and 100 at (30000,0).
                bridge.Post("/boards/batch-upsert", Bridge.Batch("batch-4", Bridge.Board(1, 1, 800, 400), Bridge.Board(2, 1, 600, 300)));
                bridge.Draw(
                    CreateRectangle(20000, 0, 1000, 1000),
                    CreateRectangle(20100, 100, 200, 200),
                    CreateRectangle(20000, 0, 950, 950),
                    CreateRectangle(30000, 0, 100, 100));
                JsonElement[] items = bridge.Post("/boards/export-selected-batch", new { selectAllForDebug = true }).GetProperty("items").EnumerateArray().ToArray();
                Assert.Equal(new[] { "xdata", "xdata", "unassigned", "unassigned", "unassigned" }, items.Select(item => item.GetProperty("matchMode").GetString()));
                Assert.Equal(new[] { 1, 2 }, items.Take(2).Select(item => item.GetProperty("boardId").GetInt32()));
                // The 200-square lies inside both larger squares but is counted once, as the
                // 1000-square's inner. The 950-square comes back as a face of its own with no
                // inners.
                Assert.Equal(new[] { 1000.0, 950, 100 }, items.Skip(2).Select(item => item.GetProperty("payload").GetProperty("width").GetDouble()));
                Assert.Equal(new[] { 1, 0, 0 }, items.Skip(2).Select(item => item.GetProperty("payload").GetProperty("inners").GetArrayLength()));
            }
        }

        /// <summary>
        /// A closed lightweight polyline with four straight sides, counterclockwise from (x,y); the
        /// three zeros after each point are the bulge and the start and end widths.
        /// </summary>
        private static Polyline CreateRectangle(double x, double y, double width, double depth)
        {
            var rectangle = new Polyline();
            rectangle.AddVertexAt(0, new Point2d(x, y), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(x + width, y), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(x + width, y + depth), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(x, y + depth), 0, 0, 0);
            rectangle.Closed = true;
            return rectangle;
        }
    }
}
