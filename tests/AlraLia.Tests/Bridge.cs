/*
 * Gives each test a new active drawing and a BridgeHttpServer on a free loopback port. It sends
 * the server JSON requests through one shared HttpClient and returns the parsed body after
 * checking the status code. Static helpers build the board and batch payloads the routes take, and
 * draw entities straight into model space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The tests share the stand-in's one application, its Idle event and the bridge's CAD lock.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlraLia.Tests
{
    /// <summary>
    /// A BridgeHttpServer on a free loopback port over a new active drawing, with a thread that
    /// raises Idle as the host's main thread does.
    /// </summary>
    internal sealed class Bridge : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };

        /// <summary>
        /// Runs once per test process; the loop never ends, and the thread is a background thread
        /// so it does not keep the process alive at exit.
        /// </summary>
        static Bridge()
        {
            new Thread(() =>
            {
                while (true)
                {
                    Application.RaiseIdle();
                    Thread.Sleep(10);
                }
            }) { IsBackground = true }.Start();
        }

        public Bridge()
        {
            Document = NewDrawing();
            // Binding port 0 makes the system pick a free port; the listener is stopped so the
            // server can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new BridgeHttpServer("alralia-test", "test", Port, null);
            Server.Start();
        }

        public Document Document { get; private set; }
        public int Port { get; private set; }
        public BridgeHttpServer Server { get; private set; }

        public static string StatePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraLia", "bridge_state.json"); }
        }

        /// <summary>
        /// The drawing is made active as well as added, because requests act on the active drawing,
        /// not on Bridge.Document.
        /// </summary>
        public static Document NewDrawing()
        {
            Document document = Application.DocumentManager.Add("");
            Application.DocumentManager.MdiActiveDocument = document;
            return document;
        }

        public static string StateStatus()
        {
            using (JsonDocument state = JsonDocument.Parse(File.ReadAllText(StatePath)))
            {
                return state.RootElement.GetProperty("status").GetString();
            }
        }

        /// <summary>
        /// What the plug-in writes to the command line while action runs.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            // Synchronized because writes can come from other threads. Finally restores the
            // console even if action throws, in which case nothing is returned.
            Console.SetOut(TextWriter.Synchronized(writer));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string origin = null)
        {
            // A body is attached only when given, so GET requests carry no content; an Origin
            // header is added only when a test passes one.
            var request = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + path);
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            return Client.Send(request);
        }

        public JsonElement Get(string path, int status = 200)
        {
            return Read(Send(HttpMethod.Get, path), status);
        }

        public JsonElement Post(string path, object body, int status = 200)
        {
            // A string body is sent as it is, so "{}" posts an empty object and "" an empty body;
            // anything else is serialized with System.Text.Json defaults.
            return Read(Send(HttpMethod.Post, path, body as string ?? JsonSerializer.Serialize(body)), status);
        }

        /// <summary>
        /// Appends the entities to the drawing's model space and returns their handles.
        /// </summary>
        public string[] Draw(params Entity[] entities)
        {
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (Entity entity in entities)
                {
                    modelSpace.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
                tr.Commit();
            }
            // Handles are read after Commit, once the entities are in the database.
            return entities.Select(entity => entity.Handle.ToString()).ToArray();
        }

        /// <summary>
        /// Four lines, counterclockwise from (x,y), each starting where the previous one ends.
        /// </summary>
        public static object Rectangle(double x, double y, double width, double depth)
        {
            return Contour(
                Line(x, y, x + width, y),
                Line(x + width, y, x + width, y + depth),
                Line(x + width, y + depth, x, y + depth),
                Line(x, y + depth, x, y));
        }

        public static object Contour(params object[] segments)
        {
            return new { closed = true, segments = segments };
        }

        public static object Line(double x1, double y1, double x2, double y2)
        {
            return new { type = "line", start = new[] { x1, y1 }, end = new[] { x2, y2 } };
        }

        /// <summary>
        /// A width x depth rectangle from the origin with one circular hole of radius 50 at
        /// (100, 100).
        /// </summary>
        public static Dictionary<string, object> Board(object boardId, object faceBoardId, double width, double depth)
        {
            // The ids are objects so tests can pass numbers, strings or null.
            return new Dictionary<string, object>
            {
                ["schema"] = "wh.board-contour.v1",
                ["units"] = "mm",
                ["boardId"] = boardId,
                ["faceBoardId"] = faceBoardId,
                ["outer"] = Rectangle(0, 0, width, depth),
                ["inners"] = new[] { Contour(new { type = "circle", center = new[] { 100.0, 100.0 }, radius = 50.0 }) }
            };
        }

        public static Dictionary<string, object> Batch(string sessionId, params object[] boards)
        {
            return new Dictionary<string, object>
            {
                ["schema"] = "wh.board-batch.v1",
                ["units"] = "mm",
                ["sessionId"] = sessionId,
                ["boards"] = boards
            };
        }

        public void Dispose()
        {
            // Stops only the server; the drawing stays open in the shared document manager.
            Server.Stop();
        }

        public static string Text(HttpResponseMessage response)
        {
            using (var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static JsonElement Read(HttpResponseMessage response, int status)
        {
            string text = Text(response);
            Assert.True((int)response.StatusCode == status, (int)response.StatusCode + " " + text);
            // The failure message carries the response body; Clone lets the element be used after
            // the parsed document is gone.
            return JsonDocument.Parse(text).RootElement.Clone();
        }
    }
}
