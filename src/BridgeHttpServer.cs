/*
 * Serves a loopback-only HTTP interface that outside tools use to place, read and export board
 * contours in the drawing application. A background thread accepts connections and hands each one
 * to the thread pool. There, HandleClient parses the request, answers OPTIONS and the status page
 * directly, and sends everything else through RouteWithTimeout, which runs Route on a task under a
 * per-path deadline. Route dispatches by method and path, and work that touches drawings goes
 * through ExecuteInCadIdleContext, which takes one process-wide lock and runs the work from the
 * application's Idle event on its main thread. Failures become JSON errors with a status and a
 * code, and a state file under local application data is rewritten on start, on stop and on every
 * health check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AlraLia
{
    internal sealed partial class BridgeHttpServer
    {
        /// <summary>
        /// Identifiers reported to callers: the schema only in /manifest, the protocol and
        /// implementation values also in /health and the state file, so changing one changes what
        /// every client reads back.
        /// </summary>
        private const string Schema = "wh.board-contour.v1";
        private const string BatchSchema = "wh.board-batch.v1";
        private const string XDataApp = "WH_BOARD_POC";
        private const string LegacyXDataApp = "WH_BOARD_NATIVE";
        private const string WorkareaRole = "workarea";
        private const string TempExplodeRole = "tmp-explode";
        private const string ProtocolVersion = "quadano-board-http.v1";
        private const string Implementation = "autocad-native-csharp";
        /// <summary>
        /// Static, so it serializes drawing work across every instance in the process, not just
        /// this server; ExecuteInCadIdleContext only tries to take it and never waits for it.
        /// </summary>
        private static readonly object CadExecutionSync = new object();
        private readonly string _serviceName;
        private readonly string _bridgeVersion;
        private readonly int[] _candidatePorts;
        private readonly JsonCodec _serializer = new JsonCodec();
        private readonly Dictionary<string, Dictionary<string, object>> _lastPayloadByTag = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Bounds> _lastScopeByTag = new Dictionary<string, Bounds>();
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile so the accept thread sees the write made by Stop without a lock.
        /// </summary>
        private volatile bool _running;

        public BridgeHttpServer(string serviceName, string bridgeVersion, int port, int[] candidatePorts)
        {
            _serviceName = serviceName;
            _bridgeVersion = bridgeVersion;
            // A null candidate list falls back to just the given port, so port 5123 gives [5123];
            // a non-null list is copied, so later edits by the caller do not show up in /manifest,
            // /health or the state file.
            _candidatePorts = candidatePorts == null ? new[] { port } : candidatePorts.ToArray();
            Port = port;
        }

        public int Port { get; private set; }

        public bool IsRunning
        {
            get { return _running; }
        }

        public void Start()
        {
            // Binds to the loopback address only, so other machines cannot reach the service; if
            // the port is already taken, Start throws before _running is set or any state is
            // written.
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            // _running must be true before the thread starts, or AcceptLoop would read false and
            // exit at once.
            _running = true;
            _thread = new Thread(AcceptLoop);
            _thread.IsBackground = true;
            _thread.Name = "AlraLia HTTP";
            _thread.Start();
            WriteState("running");
        }

        public void Stop()
        {
            // Clearing the flag first means the exception that stopping the listener causes in
            // AcceptTcpClient is caught with _running already false, so the loop skips its sleep
            // and ends.
            _running = false;
            // Errors from stopping the listener are ignored, so the state file is still marked
            // stopped.
            try
            {
                if (_listener != null)
                {
                    _listener.Stop();
                }
            }
            catch
            {
            }
            WriteState("stopped");
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each connection runs on the thread pool, so one slow request does not block
                    // the next accept; HandleClient owns and disposes the client.
                    ThreadPool.QueueUserWorkItem(delegate(object _)
                    {
                        HandleClient(client);
                    });
                }
                catch
                {
                    // While still running, an accept failure backs off for 200 ms before retrying,
                    // so a persistent error does not spin the thread.
                    if (_running) Thread.Sleep(200);
                }
            }
        }

        private void HandleClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Socket reads and writes each give up after 30 s; this is separate from the
                    // per-route deadline that RequestTimeoutSeconds picks.
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    NetworkStream stream = client.GetStream();
                    HttpRequest request = ReadRequest(stream);
                    // A null request ends the connection without writing any response.
                    if (request == null) return;
                    // Browsers name the page's site in Origin, so a web page from elsewhere can
                    // neither call the bridge nor read its answers; clients that are not browsers
                    // send no Origin.
                    if (request.Origin != null && !IsLoopbackOrigin(request.Origin))
                    {
                        WriteJson(stream, 403, Error("FORBIDDEN_ORIGIN", "Origin is not allowed: " + request.Origin, null));
                        return;
                    }
                    // OPTIONS on any path gets an empty success body, without routing or touching
                    // the drawing.
                    if (request.Method == "OPTIONS")
                    {
                        WriteJson(stream, 200, Ok(new Dictionary<string, object>()));
                        return;
                    }
                    // The status page is served before routing, so it needs neither the CAD lock
                    // nor the route deadline.
                    if (request.Method == "GET" && request.Path == "/")
                    {
                        WriteHtml(stream, 200, StatusPageHtml());
                        return;
                    }
                    // Every routed success is sent as 200; error statuses come only from the
                    // exceptions caught below.
                    object response = RouteWithTimeout(request);
                    WriteJson(stream, 200, response);
                }
                catch (BridgeException ex)
                {
                    // Writing the error is best effort: if the stream has already failed, the
                    // second exception is swallowed and the client just sees the connection close.
                    try { WriteJson(client.GetStream(), ex.Status, Error(ex.Code, ex.Message, ex.Detail)); }
                    catch { }
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        // Other exceptions are first matched against known drawing-application
                        // failures, so busy and no-document cases get 503 with a stable code;
                        // anything else becomes 500 INTERNAL_ERROR with the full exception text as
                        // detail.
                        BridgeException mapped = MapAutoCadException(ex);
                        if (mapped != null)
                        {
                            WriteJson(client.GetStream(), mapped.Status, Error(mapped.Code, mapped.Message, mapped.Detail));
                        }
                        else
                        {
                            WriteJson(client.GetStream(), 500, Error("INTERNAL_ERROR", ex.Message, ex.ToString()));
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs Route on a pool task and waits at most the path's deadline. On timeout the task is
        /// not cancelled: it keeps running while the caller gets CAD_BUSY 503. When Route throws,
        /// Wait raises AggregateException, so the base exception is unwrapped and rethrown; this
        /// lets a BridgeException from Route reach the BridgeException handler in HandleClient with
        /// its own status and code.
        /// </summary>
        private object RouteWithTimeout(HttpRequest request)
        {
            int timeoutSeconds = RequestTimeoutSeconds(request);
            Task<object> task = Task.Factory.StartNew<object>(delegate()
            {
                return Route(request);
            });
            try
            {
                if (!task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    // Same code and message as the transient mapping in MapAutoCadException, so
                    // only the detail text tells an outer timeout apart from a rejected call.
                    throw new BridgeException("CAD_BUSY", "AutoCAD 正在执行命令或临时不可读，请稍后重试", 503, "HTTP request timed out while waiting for AutoCAD");
                }
            }
            catch (AggregateException ex)
            {
                System.Exception inner = ex.GetBaseException();
                if (inner != null) throw inner;
                throw;
            }

            // Unwraps a faulted task's error here as well, because reading Result on a faulted
            // task would wrap it in AggregateException.
            if (task.IsFaulted && task.Exception != null)
            {
                System.Exception inner = task.Exception.GetBaseException();
                if (inner != null) throw inner;
            }
            return task.Result;
        }

        /// <summary>
        /// Outer deadlines sit just above the CAD-side waits that Route passes to
        /// ExecuteInCadContext, so the inner timeout fires first: 130 s over 120 s for interactive
        /// selection, and 10 s over 8 s for non-interactive selection, tag and session export, and
        /// session reads. Unlisted routes, including clear-session and the debug creators, get 30
        /// s, the same as the default inner wait.
        /// </summary>
        private static int RequestTimeoutSeconds(HttpRequest request)
        {
            if (request == null) return 10;
            string path = request.Path ?? "";
            if (path == "/boards/export-selected" || path == "/boards/export-selected-batch" || path == "/debug/selection-types")
            {
                // This is a plain substring test on the raw body: only the exact text
                // "interactive":false, with no whitespace, selects 10 s, and any other body,
                // including one without the key, gets 130 s.
                if (request.Body != null && request.Body.IndexOf("\"interactive\":false", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return 10;
                }
                return 130;
            }
            // Upsert routes get 45 s; Route calls their handlers directly rather than wrapping
            // them in ExecuteInCadContext.
            if (path == "/boards/upsert" || path == "/boards/batch-upsert")
            {
                return 45;
            }
            if (path == "/boards/export-by-tag" || path == "/boards/batch-export-by-session" || path == "/sessions/export-active")
            {
                return 10;
            }
            if (path == "/sessions/active-document" || path == "/sessions/documents")
            {
                return 10;
            }
            return 30;
        }

        /// <summary>
        /// Matches exact, case-sensitive method and path, and the first match wins; a known path
        /// with the wrong method falls through to NOT_FOUND 404.
        /// </summary>
        private object Route(HttpRequest request)
        {
            // Health and manifest are answered on the pool thread without the CAD lock, so they
            // still respond while a drawing request holds it.
            if (request.Method == "GET" && request.Path == "/health") return Health();
            if (request.Method == "GET" && request.Path == "/manifest")
            {
                // The endpoint list is fixed text and is not built from the dispatch below, so a
                // new route must be added in both places.
                return Ok(new Dictionary<string, object>
                {
                    { "schema", Schema },
                    { "appName", XDataApp },
                    { "serviceName", _serviceName },
                    { "bridgeVersion", _bridgeVersion },
                    { "implementation", Implementation },
                    { "protocolVersion", ProtocolVersion },
                    { "port", Port },
                    { "candidatePorts", _candidatePorts.Cast<object>().ToArray() },
                    { "statePath", StatePath() },
                    {
                        "endpoints",
                        new[]
                        {
                            "GET /",
                            "GET /health",
                            "GET /manifest",
                            "GET /sessions/active-document",
                            "GET /sessions/documents",
                            "POST /boards/upsert",
                            "POST /boards/batch-upsert",
                            "POST /boards/export-selected",
                            "POST /boards/export-selected-batch",
                            "POST /boards/export-by-tag",
                            "POST /boards/batch-export-by-session",
                            "POST /sessions/export-active",
                            "POST /boards/clear-session",
                            "POST /debug/selection-types",
                            "POST /debug/create-block-rect",
                            "POST /debug/create-loose-rect-lines",
                            "POST /debug/create-loose-two-arc-contour",
                            "POST /debug/clear-layer",
                            "POST /debug/erase-tagged-roles",
                            "POST /debug/duplicate-tagged-role",
                            "POST /boards/export-all"
                        }
                    }
                });
            }
            if (request.Method == "GET" && request.Path == "/sessions/active-document")
            {
                // Session reads use an 8 s CAD wait, below their 10 s outer deadline.
                return ExecuteInCadContext(ActiveDocumentSessions, 8);
            }
            if (request.Method == "GET" && request.Path == "/sessions/documents")
            {
                return ExecuteInCadContext(OpenDocumentSessions, 8);
            }
            if (request.Method == "POST" && request.Path == "/boards/upsert")
            {
                // Parsing runs here, outside the CAD lock; for the wrapped routes below, only the
                // handler call runs on the main thread.
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return UpsertBoardEndpoint(payload);
            }
            if (request.Method == "POST" && request.Path == "/boards/batch-upsert")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return BatchUpsertBoardsEndpoint(payload);
            }
            if (request.Method == "POST" && request.Path == "/boards/export-selected")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                // The closure captures the dictionary parsed once here, and
                // SelectionTimeoutSeconds reads the same dictionary to choose 120 s or 8 s.
                return ExecuteInCadContext(delegate() { return ExportSelected(payload); }, SelectionTimeoutSeconds(payload));
            }
            if (request.Method == "POST" && request.Path == "/boards/export-selected-batch")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return ExportSelectedBatch(payload); }, SelectionTimeoutSeconds(payload));
            }
            if (request.Method == "POST" && request.Path == "/boards/export-by-tag")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return ExportByTag(payload); }, 8);
            }
            if (request.Method == "POST" && request.Path == "/boards/batch-export-by-session")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return BatchExportBySession(payload); }, 8);
            }
            if (request.Method == "POST" && request.Path == "/sessions/export-active")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return ExportActiveDocumentSession(payload); }, 8);
            }
            if (request.Method == "POST" && request.Path == "/boards/clear-session")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                // No wait is given, so the 30 s default of the shorter overload applies.
                return ExecuteInCadContext(delegate() { return ClearSession(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/selection-types")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugSelectionTypes(payload); }, SelectionTimeoutSeconds(payload));
            }
            if (request.Method == "POST" && request.Path == "/debug/create-block-rect")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugCreateBlockRect(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/create-loose-rect-lines")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugCreateLooseRectLines(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/create-loose-two-arc-contour")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugCreateLooseTwoArcContour(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/clear-layer")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugClearLayer(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/erase-tagged-roles")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugEraseTaggedRoles(payload); });
            }
            if (request.Method == "POST" && request.Path == "/debug/duplicate-tagged-role")
            {
                Dictionary<string, object> payload = ParseJsonObject(request.Body);
                return ExecuteInCadContext(delegate() { return DebugDuplicateTaggedRole(payload); });
            }
            // The only POST route that never reads the body.
            if (request.Method == "POST" && request.Path == "/boards/export-all") return ExecuteInCadContext(ExportAll);
            throw new BridgeException("NOT_FOUND", "Unsupported endpoint: " + request.Method + " " + request.Path, 404, null);
        }

        private T ExecuteInCadContext<T>(Func<T> action)
        {
            return ExecuteInCadContext(action, 30);
        }

        private T ExecuteInCadContext<T>(Func<T> action, int timeoutSeconds)
        {
            // Hard-serialize all CAD API access.
            return ExecuteInCadIdleContext(action, timeoutSeconds);
        }

        // Execute a closure on AutoCAD's main idle thread.
        private T ExecuteInCadIdleContext<T>(Func<T> action, int timeoutSeconds)
        {
            // TryEnter does not wait: a request arriving while another is in flight fails at once
            // with CAD_BUSY 503 instead of queueing, so at most one action is attached to the Idle
            // event at a time.
            if (!Monitor.TryEnter(CadExecutionSync))
            {
                throw new BridgeException("CAD_BUSY", "AutoCAD bridge is already processing another CAD request", 503, null);
            }

            // The main thread writes result and error inside the handler, and they are read here
            // only after done is signalled, which orders the two threads.
            T result = default(T);
            System.Exception error = null;
            EventHandler idleHandler = null;
            // 1 once the handler has started the action, 2 once the waiter has given up on it;
            // whichever comes first wins, so a started action is always waited for.
            int claimed = 0;
            try
            {
                using (ManualResetEventSlim done = new ManualResetEventSlim(false))
                {
                    // The handler removes itself first, so it runs once even though Idle keeps
                    // firing; unsubscribe errors are ignored.
                    idleHandler = delegate(object sender, EventArgs args)
                    {
                        if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
                        try
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idleHandler;
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The busy check runs on the main thread just before the action, so a
                            // command that started after the request arrived still makes the
                            // request fail with CAD_BUSY instead of running the action.
                            if (IsCadCommandBusy())
                            {
                                throw new BridgeException("CAD_BUSY", "AutoCAD is executing a command or waiting for input. Bridge request is deferred.", 503, null);
                            }
                            result = action();
                        }
                        catch (System.Exception ex)
                        {
                            // Any exception, including the busy check's, is carried back and
                            // rethrown on the waiting thread after done is set.
                            error = ex;
                        }
                        finally
                        {
                            done.Set();
                        }
                    };
                    try
                    {
                        // If subscribing fails, the failure is reported as CAD_BUSY with the
                        // original message as detail.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idleHandler;
                    }
                    catch (System.Exception ex)
                    {
                        throw new BridgeException("CAD_BUSY", "AutoCAD application context is not ready", 503, ex.Message);
                    }

                    // If Idle has not started the handler within timeoutSeconds, the handler is
                    // removed and the caller gets CAD_BUSY. An action that has started, such as a
                    // slow selection, keeps the lock and is waited for to the end.
                    if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        try
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idleHandler;
                        }
                        catch
                        {
                        }
                        if (Interlocked.CompareExchange(ref claimed, 2, 0) == 0)
                        {
                            throw new BridgeException("CAD_BUSY", "AutoCAD is busy or waiting for input. Bridge request was not run in command context.", 503, null);
                        }
                        done.Wait();
                    }
                }

                if (error != null) throw error;
                return result;
            }
            finally
            {
                // The lock is released on every path, including timeouts and rethrown errors.
                Monitor.Exit(CadExecutionSync);
            }
        }

        /// <summary>
        /// A missing key counts as interactive: {} gives 120 s and {"interactive":false} gives 8 s;
        /// an explicit null converts to false and also gives 8 s.
        /// </summary>
        private static int SelectionTimeoutSeconds(Dictionary<string, object> payload)
        {
            bool interactive = !payload.ContainsKey("interactive") ||
                Convert.ToBoolean(payload["interactive"], CultureInfo.InvariantCulture);
            return interactive ? 120 : 8;
        }

        /// <summary>
        /// ex.ToString() includes the type, message, inner exceptions and stack trace, so a marker
        /// anywhere in that text matches. No-document is tested first, so text that matches both
        /// lists maps to NO_DOCUMENT. Null means unmapped, and HandleClient turns that into 500.
        /// </summary>
        private static BridgeException MapAutoCadException(System.Exception ex)
        {
            if (ex == null) return null;
            string text = ex.ToString();
            if (IsNoDocumentError(text))
            {
                return new BridgeException(
                    "NO_DOCUMENT",
                    "AutoCAD 当前没有可用图纸，请先新建或打开一个 DWG 后重试",
                    503,
                    text);
            }
            if (IsTransientAutoCadError(text))
            {
                return new BridgeException(
                    "CAD_BUSY",
                    "AutoCAD 正在执行命令或临时不可读，请稍后重试",
                    503,
                    text);
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring search for a fixed set of rejected-call, lock and context
        /// markers in English and Chinese; one hit is enough.
        /// </summary>
        private static bool IsTransientAutoCadError(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("-2147418111", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("RPC_E_CALL_REJECTED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Call was rejected", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("被呼叫方拒绝", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("拒绝接收调用", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("eLockViolation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("eInvalidContext", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Document is busy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The middle test needs both words anywhere in the text, so a null-reference trace that
        /// mentions MdiActiveDocument counts as having no document.
        /// </summary>
        private static bool IsNoDocumentError(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("NO_DOCUMENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (text.IndexOf("MdiActiveDocument", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    text.IndexOf("null", StringComparison.OrdinalIgnoreCase) >= 0) ||
                text.IndexOf("当前没有可用图纸", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true when the editor reports it is not quiescent, when CMDACTIVE is non-zero, or
        /// when CMDNAMES is non-blank. IsQuiescent is read through reflection, so if the Editor
        /// type has no such property or reading it throws, only the system variables decide. With
        /// no active document it returns false, and any failure reading the system variables also
        /// returns false, so the request goes ahead.
        /// </summary>
        private bool IsCadCommandBusy()
        {
            try
            {
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null) return false;
                try
                {
                    object quiescent = document.Editor.GetType().GetProperty("IsQuiescent") == null
                        ? null
                        : document.Editor.GetType().GetProperty("IsQuiescent").GetValue(document.Editor, null);
                    // Only a real false blocks the request; null or a non-bool value falls through
                    // to the system variables.
                    if (quiescent is bool && !((bool)quiescent)) return true;
                }
                catch
                {
                }
                object cmdActive = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE");
                int value = Convert.ToInt32(cmdActive, CultureInfo.InvariantCulture);
                if (value != 0) return true;
                object cmdNames = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES");
                return cmdNames != null && !string.IsNullOrWhiteSpace(Convert.ToString(cmdNames, CultureInfo.InvariantCulture));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the active document from the pool thread without the CAD lock, and rewrites the
        /// state file on each call so its updatedAt follows the last health check.
        /// </summary>
        private Dictionary<string, object> Health()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            WriteState("running");
            return Ok(new Dictionary<string, object>
            {
                { "bridge", "running" },
                { "serviceName", _serviceName },
                { "bridgeVersion", _bridgeVersion },
                { "implementation", Implementation },
                { "protocolVersion", ProtocolVersion },
                { "host", "127.0.0.1" },
                { "port", Port },
                { "candidatePorts", _candidatePorts.Cast<object>().ToArray() },
                { "statePath", StatePath() },
                { "autocad", document == null ? "no-document" : "connected" },
                { "version", SafeAutoCadVersion() },
                { "document", document == null ? null : Path.GetFileName(document.Name) }
            });
        }

        /// <summary>
        /// Returns null instead of throwing, so health and the state file still work when the
        /// variable can't be read.
        /// </summary>
        private static string SafeAutoCadVersion()
        {
            try
            {
                object version = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER");
                return version == null ? null : Convert.ToString(version, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        private static string StatePath()
        {
            // A fixed per-user path that does not depend on the port, so every server instance for
            // the same user writes the same file and the last write wins.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraLia");
            return Path.Combine(root, "bridge_state.json");
        }

        /// <summary>
        /// Rewrites the whole file each time; every error is swallowed so a failed write never
        /// breaks Start, Stop or Health.
        /// </summary>
        private void WriteState(string status)
        {
            try
            {
                string path = StatePath();
                string dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                string document = null;
                string autocad = "unknown";
                // The document lookup has its own catch, so a failing application call still
                // writes a state with autocad set to unknown.
                try
                {
                    Document current = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (current != null)
                    {
                        autocad = "connected";
                        document = Path.GetFileName(current.Name);
                    }
                    else
                    {
                        autocad = "no-document";
                    }
                }
                catch
                {
                    autocad = "unknown";
                }
                // updatedAt is UTC to the second with a trailing Z, and pid lets readers tell
                // which process wrote the file.
                Dictionary<string, object> state = new Dictionary<string, object>
                {
                    { "serviceName", _serviceName },
                    { "bridgeVersion", _bridgeVersion },
                    { "implementation", Implementation },
                    { "protocolVersion", ProtocolVersion },
                    { "pid", Process.GetCurrentProcess().Id },
                    { "host", "127.0.0.1" },
                    { "port", Port },
                    { "candidatePorts", _candidatePorts.Cast<object>().ToArray() },
                    { "status", status },
                    { "autocad", autocad },
                    { "version", SafeAutoCadVersion() },
                    { "document", document },
                    { "statePath", path },
                    { "updatedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }
                };
                // Encoding.UTF8 writes a byte-order mark at the start of the file, so readers of
                // the state file must accept it.
                File.WriteAllText(path, _serializer.Serialize(state), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// CleanupTempEntities runs before DocumentPollution, and its count is reported in both
        /// outcomes. If the pollution check for this boardId and faceBoardId returns anything, a
        /// fresh document is created and returned; otherwise the current one is reused.
        /// prepareResult records which case happened, the original file name, and the reason.
        /// </summary>
        private Document PrepareDocumentForUpsert(Dictionary<string, object> payload, out Dictionary<string, object> prepareResult)
        {
            string boardId = GetString(payload, "boardId");
            string faceBoardId = GetString(payload, "faceBoardId");
            Document doc = RequireOrCreateDocument();
            string originalDocument = Path.GetFileName(doc.Name);
            int cleanedTemp = CleanupTempEntities(doc);
            List<string> pollution = DocumentPollution(doc, boardId, faceBoardId);
            if (pollution.Count > 0)
            {
                Document fresh = NewDocument();
                prepareResult = new Dictionary<string, object>
                {
                    { "createdNewDocument", true },
                    { "originalDocument", originalDocument },
                    { "document", Path.GetFileName(fresh.Name) },
                    { "reason", "当前 CAD 图纸存在未托管对象，为避免污染实时解析已新建图纸" },
                    { "pollution", pollution },
                    { "cleanedTempEntities", cleanedTemp }
                };
                return fresh;
            }
            prepareResult = new Dictionary<string, object>
            {
                { "createdNewDocument", false },
                { "originalDocument", originalDocument },
                { "document", originalDocument },
                { "reason", "当前 CAD 图纸可复用，只清理同板件旧对象" },
                { "pollution", new List<string>() },
                { "cleanedTempEntities", cleanedTemp }
            };
            return doc;
        }

        /// <summary>
        /// Batch mode ignores board ids: a new document is created unless reuseDocument is true or
        /// the current drawing is effectively empty. No cleanup or pollution list is computed here,
        /// and the reported pollution is a fixed single entry when a new document is made.
        /// </summary>
        private Document PrepareDocumentForBatchUpsert(Dictionary<string, object> payload, out Dictionary<string, object> prepareResult)
        {
            Document doc = RequireOrCreateDocument();
            string originalDocument = Path.GetFileName(doc.Name);
            // A missing key means false, so {"reuseDocument":true} keeps a drawing even if it has
            // content, while no key or false leaves the choice to IsEffectivelyEmptyDocument.
            bool reuse = payload.ContainsKey("reuseDocument") &&
                Convert.ToBoolean(payload["reuseDocument"], CultureInfo.InvariantCulture);
            if (!reuse && !IsEffectivelyEmptyDocument(doc))
            {
                Document fresh = NewDocument();
                prepareResult = new Dictionary<string, object>
                {
                    { "createdNewDocument", true },
                    { "originalDocument", originalDocument },
                    { "document", Path.GetFileName(fresh.Name) },
                    { "reason", "多板工作区需要干净图纸，当前图纸非空，已新建图纸" },
                    { "pollution", new List<string> { "当前图纸非空" } }
                };
                return fresh;
            }
            prepareResult = new Dictionary<string, object>
            {
                { "createdNewDocument", false },
                { "originalDocument", originalDocument },
                { "document", originalDocument },
                { "reason", reuse ? "请求指定复用当前图纸" : "当前图纸为空，可承载多板工作区" },
                { "pollution", new List<string>() }
            };
            return doc;
        }

        /// <summary>
        /// With no active drawing, this falls back to NewDocument instead of failing with
        /// NO_DOCUMENT, so both prepare paths start from a document.
        /// </summary>
        private Document RequireOrCreateDocument()
        {
            Document active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (active != null) return active;

            return NewDocument();
        }

        /// <summary>
        /// The active drawing; with none, NO_DOCUMENT 503 with the message that
        /// MapAutoCadException gives that code, instead of creating one.
        /// </summary>
        private static Document RequireDocument()
        {
            Document active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (active != null) return active;

            throw new BridgeException("NO_DOCUMENT", "AutoCAD 当前没有可用图纸，请先新建或打开一个 DWG 后重试", 503, null);
        }
    }
}
