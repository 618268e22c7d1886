/*
 * Runs the bridge's HTTP server through the Bridge test helper, one helper instance per test
 * inside a using block. The first test covers the status page, the CORS preflight, origin checks,
 * and the contents of /health and /manifest. The second posts malformed or invalid bodies and
 * checks the error code or message for each. The third depends on order: it closes every drawing
 * to get NO_DOCUMENT, opens a new one, then holds the CAD lock from one request while a second
 * arrives. It also calls ExecuteInCadContext directly and finally sets CMDACTIVE to check that
 * requests are deferred.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlraLia.Tests
{
    public class HttpTests
    {
        // Jobs 5 to 8: the status page, OPTIONS, /health and /manifest.
        [Fact]
        public void StatusPageOptionsHealthAndManifestDescribeTheBridge()
        {
            // Dispose runs at the end of the block even when an assertion throws, so each test
            // stops its own bridge.
            using (var bridge = new Bridge())
            {
                HttpResponseMessage page = bridge.Send(HttpMethod.Get, "/");
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                Assert.Contains("fetch('/health')", Bridge.Text(page));

                // A preflight answers 200 with a small JSON body and the wildcard CORS headers
                // checked below.
                HttpResponseMessage options = bridge.Send(HttpMethod.Options, "/boards/upsert");
                Assert.Equal(200, (int)options.StatusCode);
                Assert.Equal("{\"ok\":true}", Bridge.Text(options));
                Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("GET, POST, OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
                // A page from another site may neither call the bridge nor ask to; one served
                // from this machine may.
                string board = JsonSerializer.Serialize(Bridge.Board(1, 1, 600, 400));
                // The board body is valid, so the 403 can only come from the foreign Origin
                // header.
                Assert.Equal(403, (int)bridge.Send(HttpMethod.Post, "/boards/upsert", board, "http://example.com").StatusCode);
                // Browsers send the literal origin "null" for opaque origins, and it is refused
                // even on a preflight.
                Assert.Equal(403, (int)bridge.Send(HttpMethod.Options, "/boards/upsert", null, "null").StatusCode);
                Assert.Equal(200, (int)bridge.Send(HttpMethod.Get, "/health", null, "http://localhost:5173").StatusCode);

                JsonElement health = bridge.Get("/health");
                Assert.Equal("running", health.GetProperty("bridge").GetString());
                Assert.Equal(bridge.Port, health.GetProperty("port").GetInt32());
                Assert.Equal("connected", health.GetProperty("autocad").GetString());
                Assert.Equal(bridge.Document.Name, health.GetProperty("document").GetString());
                Assert.Equal("25.0s", health.GetProperty("version").GetString());
                Assert.Equal("running", Bridge.StateStatus());

                JsonElement manifest = bridge.Get("/manifest");
                Assert.Equal("wh.board-contour.v1", manifest.GetProperty("schema").GetString());
                Assert.Equal("WH_BOARD_POC", manifest.GetProperty("appName").GetString());
                Assert.Equal(Bridge.StatePath, manifest.GetProperty("statePath").GetString());
                // Only the port actually bound is listed as a candidate here.
                Assert.Equal(new[] { bridge.Port }, manifest.GetProperty("candidatePorts").EnumerateArray().Select(item => item.GetInt32()));
                Assert.Contains("POST /debug/duplicate-tagged-role", manifest.GetProperty("endpoints").EnumerateArray().Select(item => item.GetString()));
            }
        }

        // Job 27: unknown endpoints, bad JSON and invalid boards.
        [Fact]
        public void BadRequestsGetTheirErrorCodes()
        {
            using (var bridge = new Bridge())
            {
                Assert.Equal("NOT_FOUND", bridge.Get("/nope", 404).GetProperty("code").GetString());
                Assert.Equal("NOT_FOUND", bridge.Post("/health", "{}", 404).GetProperty("code").GetString());
                Assert.Equal("BAD_JSON", bridge.Post("/boards/upsert", "{\"schema\":", 400).GetProperty("code").GetString());
                // A JSON array parses but is not an object, and it is still reported as BAD_JSON.
                Assert.Equal("BAD_JSON", bridge.Post("/boards/upsert", "[1]", 400).GetProperty("code").GetString());

                var board = Bridge.Board(1, 1, 600, 400);
                board["schema"] = "wh.board-contour.v2";
                Assert.Equal("INVALID_SCHEMA", bridge.Post("/boards/upsert", board, 400).GetProperty("code").GetString());
                board = Bridge.Board(1, 1, 600, 400);
                board["units"] = "cm";
                Assert.Equal("INVALID_UNITS", bridge.Post("/boards/upsert", board, 400).GetProperty("code").GetString());
                board = Bridge.Board(1, 1, 600, 400);
                // The third segment ends at (0, 0.5) instead of back at (0, 0), a gap of 0.5 from
                // the first segment's start; segments are counted from 1, so the message names
                // segment 3.
                board["outer"] = Bridge.Contour(Bridge.Line(0, 0, 600, 0), Bridge.Line(600, 0, 600, 400), Bridge.Line(600, 400, 0, 0.5));
                JsonElement gap = bridge.Post("/boards/upsert", board, 400);
                Assert.Equal("INVALID_CONTOUR", gap.GetProperty("code").GetString());
                Assert.Equal("outer segment 3 is not continuous with next segment", gap.GetProperty("message").GetString());
                board = Bridge.Board(1, 1, 600, 400);
                // The anonymous object serializes to closed=false with a single open line segment.
                board["inners"] = new[] { new { closed = false, segments = new[] { Bridge.Line(0, 0, 1, 1) } } };
                Assert.Equal("inners[0] must be closed=true", bridge.Post("/boards/upsert", board, 400).GetProperty("message").GetString());
                board = Bridge.Board(1, 1, 600, 400);
                board.Remove("outer");
                Assert.Equal("missing outer contour", bridge.Post("/boards/upsert", board, 400).GetProperty("message").GetString());
                // The filter removes only the "schema" entry from the batch and copies every other
                // key unchanged.
                Assert.Equal("INVALID_SCHEMA", bridge.Post("/boards/batch-upsert", Bridge.Batch("s", Bridge.Board(1, 1, 10, 10)).Where(entry => entry.Key != "schema").ToDictionary(entry => entry.Key, entry => entry.Value), 400).GetProperty("code").GetString());
                // A batch built with no boards is rejected as INVALID_BATCH instead of being
                // accepted as empty.
                Assert.Equal("INVALID_BATCH", bridge.Post("/boards/batch-upsert", Bridge.Batch("s"), 400).GetProperty("code").GetString());
            }
        }

        // Job 27: a drawing request with no drawing open, while another request holds the CAD
        // lock, and while a command runs.
        [Fact]
        public async Task NoDrawingAndABusyHostAnswer503()
        {
            using (var bridge = new Bridge())
            {
                // ToList snapshots the documents first, because closing a document while
                // enumerating DocumentManager would change the collection being walked.
                foreach (Document document in Application.DocumentManager.Cast<Document>().ToList())
                {
                    document.CloseAndDiscard();
                }
                Assert.Equal("NO_DOCUMENT", bridge.Get("/sessions/active-document", 503).GetProperty("code").GetString());
                Assert.Equal("NO_DOCUMENT", bridge.Post("/boards/export-all", "", 503).GetProperty("code").GetString());
                Assert.Equal("no-document", bridge.Get("/health").GetProperty("autocad").GetString());

                Bridge.NewDrawing();
                var prompted = new SemaphoreSlim(0);
                var answer = new TaskCompletionSource<string>();
                // The hook signals that the prompt was reached and then blocks on answer, so the
                // first request keeps the CAD lock until the test releases it.
                Editor.SelectionPrompt = message =>
                {
                    prompted.Release();
                    return answer.Task.Result;
                };
                try
                {
                    // Task.Run keeps the blocking request off the test thread, which must stay
                    // free to send the competing request.
                    Task<JsonElement> waiting = Task.Run(() => bridge.Post("/boards/export-selected", "{}", 400));
                    // If the prompt is not reached within 10000 ms, WaitAsync returns false and
                    // the test fails instead of hanging.
                    Assert.True(await prompted.WaitAsync(10000));
                    JsonElement busy = bridge.Post("/boards/export-all", "", 503);
                    Assert.Equal("CAD_BUSY", busy.GetProperty("code").GetString());
                    Assert.Equal("AutoCAD bridge is already processing another CAD request", busy.GetProperty("message").GetString());
                    // The empty answer ends the selection with nothing chosen, which frees the
                    // lock; the first request then gives 400 NO_SELECTION.
                    answer.SetResult("");
                    Assert.Equal("NO_SELECTION", (await waiting).GetProperty("code").GetString());
                }
                finally
                {
                    // Clearing the hook keeps later prompts from blocking on a completed or
                    // abandoned answer.
                    Editor.SelectionPrompt = null;
                }

                // An action that the host has started is waited for past the deadline, and its
                // result is returned.
                MethodInfo execute = typeof(BridgeHttpServer).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Single(method => method.Name == "ExecuteInCadContext" && method.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(int));
                // Sleeping 1500 ms outlasts the deadline passed at 138, yet the value 7 still
                // comes back.
                Func<int> slow = () =>
                {
                    Thread.Sleep(1500);
                    return 7;
                };
                // Invoke boxes the int result, and Assert.Equal compares it with 7 as an object.
                Assert.Equal(7, execute.Invoke(bridge.Server, new object[] { slow, 1 }));

                // With CMDACTIVE nonzero, the bridge defers requests with CAD_BUSY and a different
                // message from the lock case; the finally block resets it to 0.
                Application.SetSystemVariable("CMDACTIVE", 1);
                try
                {
                    JsonElement deferred = bridge.Post("/boards/export-all", "", 503);
                    Assert.Equal("CAD_BUSY", deferred.GetProperty("code").GetString());
                    Assert.Equal("AutoCAD is executing a command or waiting for input. Bridge request is deferred.", deferred.GetProperty("message").GetString());
                }
                finally
                {
                    Application.SetSystemVariable("CMDACTIVE", 0);
                }
            }
        }
    }
}
