/*
 * Runs as an AutoCAD extension that keeps at most one BridgeHttpServer alive and exposes start,
 * stop and status commands. Initialize makes a first start attempt at once and subscribes a
 * one-shot Idle handler that makes a second attempt. StartServer walks CandidatePorts in order and
 * keeps the first server whose Start succeeds. Every read or write of the shared _server and
 * _idleStartHooked goes through SyncRoot. JsonCodec turns JSON into nested dictionaries, lists and
 * primitives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

[assembly: CommandClass(typeof(AlraLia.AlraLiaPlugin))]
[assembly: ExtensionApplication(typeof(AlraLia.AlraLiaPlugin))]

namespace AlraLia
{
    public sealed class AlraLiaPlugin : IExtensionApplication
    {
        private const string ServiceName = "alralia-poc";
        private const string BridgeVersion = "native-poc-0.1.0";
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Tried in array order, so 8767 wins whenever it is free; the whole list is also passed to
        /// every server instance.
        /// </summary>
        private static readonly int[] CandidatePorts = { 8767, 8768, 8769, 8770 };
        /// <summary>
        /// Null means stopped. It is shared by commands, Initialize, Terminate and the idle
        /// handler, so it is touched only under SyncRoot.
        /// </summary>
        private static BridgeHttpServer _server;
        /// <summary>
        /// True from subscribing until the idle handler runs or the subscription throws; it keeps
        /// OnApplicationIdle from being added twice.
        /// </summary>
        private static bool _idleStartHooked;

        public void Initialize()
        {
            StartServer();
            // The idle hook always follows the first attempt. If that attempt already succeeded,
            // the idle retry only prints the "already running" message.
            HookIdleStart();
        }

        public void Terminate()
        {
            StopServer();
        }

        [CommandMethod("WHCADBRIDGESTART")]
        public void StartCommand()
        {
            StartServer();
        }

        [CommandMethod("WHCADBRIDGESTOP")]
        public void StopCommand()
        {
            StopServer();
            WriteLine("AlraLia stopped.");
        }

        [CommandMethod("WHCADBRIDGESTATUS")]
        public void StatusCommand()
        {
            BridgeHttpServer server;
            // The reference is copied under the lock and checked afterwards, so the status
            // reflects one consistent snapshot.
            lock (SyncRoot)
            {
                server = _server;
            }
            if (server == null || !server.IsRunning)
            {
                WriteLine("AlraLia is not running.");
            }
            else
            {
                WriteLine("AlraLia is running: http://127.0.0.1:" + server.Port + "/");
            }
        }

        private static void StartServer()
        {
            lock (SyncRoot)
            {
                // A non-null server that is no longer running is not reused; the loop below
                // replaces it.
                if (_server != null && _server.IsRunning)
                {
                    WriteLine("AlraLia already running: http://127.0.0.1:" + _server.Port + "/");
                    return;
                }

                Exception lastError = null;
                // If Start on 8767 throws, 8768 is tried next, and so on. The first success
                // returns, so later ports are never opened. All three catch clauses only record
                // the error, so just the last failure's message is shown.
                foreach (var port in CandidatePorts)
                {
                    try
                    {
                        var server = new BridgeHttpServer(ServiceName, BridgeVersion, port, CandidatePorts);
                        server.Start();
                        _server = server;
                        WriteLine("AlraLia started: http://127.0.0.1:" + port + "/");
                        return;
                    }
                    catch (SocketException ex)
                    {
                        lastError = ex;
                    }
                    catch (IOException ex)
                    {
                        lastError = ex;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                    }
                }

                // Reached only when every candidate port failed. The lock is held for the whole
                // loop, so two concurrent starts cannot both create servers.
                WriteLine("AlraLia failed to start: " + (lastError == null ? "unknown error" : lastError.Message));
            }
        }

        private static void HookIdleStart()
        {
            lock (SyncRoot)
            {
                if (_idleStartHooked)
                {
                    return;
                }
                // The flag is set inside the lock before subscribing, so a concurrent caller
                // returns early. The catch below clears it so a later call can try again.
                _idleStartHooked = true;
            }

            try
            {
                acApp.Idle += OnApplicationIdle;
            }
            catch
            {
                lock (SyncRoot)
                {
                    _idleStartHooked = false;
                }
            }
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribing first makes the handler fire once; a failure here is ignored and
                // the start still runs.
                acApp.Idle -= OnApplicationIdle;
            }
            catch
            {
            }
            lock (SyncRoot)
            {
                _idleStartHooked = false;
            }
            // Called after the flag lock is released; StartServer takes SyncRoot itself.
            StartServer();
        }

        private static void StopServer()
        {
            lock (SyncRoot)
            {
                if (_server == null)
                {
                    return;
                }
                // Stop runs under the lock, so no StartServer can interleave between stopping and
                // clearing the field.
                _server.Stop();
                _server = null;
            }
        }

        private static void WriteLine(string message)
        {
            try
            {
                // With no active document, or if the editor call throws, the message is silently
                // dropped.
                var doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage(Environment.NewLine + message);
                }
            }
            catch
            {
            }
        }
    }

    internal sealed class JsonCodec
    {
        /// <summary>
        /// A null naming policy keeps property names exactly as declared, and output is compact.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            WriteIndented = false
        };

        public string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, Options);
        }

        public object DeserializeObject(string json)
        {
            // The JsonDocument is disposed on return, which is why the tree is first copied into
            // plain .NET objects.
            using (var doc = JsonDocument.Parse(json))
            {
                return ConvertJsonElement(doc.RootElement);
            }
        }

        public static Dictionary<string, object> CloneDictionary(Dictionary<string, object> source)
        {
            // The deep copy is made by a JSON round trip, so nested values come back as
            // ConvertJsonElement types, for example an int value becomes a long.
            var json = JsonSerializer.SerializeToElement(source, Options);
            return ConvertJsonElement(json) as Dictionary<string, object>;
        }

        private static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Keys compare ordinally. With duplicate property names, the later value
                    // overwrites the earlier one.
                    var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var prop in element.EnumerateObject())
                    {
                        dict[prop.Name] = ConvertJsonElement(prop.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Add(ConvertJsonElement(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // An integer such as 42 that fits in Int64 becomes a long. Values like 1.5 or
                    // 1e20, which exceed long, become doubles.
                    long longValue;
                    if (element.TryGetInt64(out longValue))
                    {
                        return longValue;
                    }
                    double doubleValue;
                    if (element.TryGetDouble(out doubleValue))
                    {
                        return doubleValue;
                    }
                    // Reached only when TryGetDouble rejects the number.
                    return Convert.ToDouble(element.GetRawText(), System.Globalization.CultureInfo.InvariantCulture);
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    // Any other value kind falls back to its raw JSON text.
                    return element.GetRawText();
            }
        }
    }
}
