/*
 * Drives the plugin's lifecycle in order: Initialize, then the status, stop and start commands,
 * then Terminate. Bridge.Capture collects the console text for each step, and Bridge.StateStatus
 * reads the status written for each step. A final socket connect confirms the port was released.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AlraLia.Tests
{
    public class PluginTests
    {
        // Jobs 1 to 4: load, the idle retry, the three commands and unload.
        [Fact]
        public void LoadStartsTheBridgeAndItsCommandsStopAndStartIt()
        {
            Bridge.NewDrawing();
            var plugin = new AlraLiaPlugin();
            string loaded = Bridge.Capture(() =>
            {
                plugin.Initialize();
                // The one-second wait gives the idle retry time to run inside the capture, which
                // produces the "already running" line.
                Thread.Sleep(1000);
            });
            // The plugin binds one of ports 8767 to 8770, and the captured port is reused in later
            // checks.
            Match started = Regex.Match(loaded, @"AlraLia started: http://127\.0\.0\.1:(876[7-9]|8770)/");
            Assert.True(started.Success, loaded);
            string port = started.Groups[1].Value;
            Assert.Contains("AlraLia already running: http://127.0.0.1:" + port + "/", loaded);
            Assert.Equal("running", Bridge.StateStatus());
            try
            {
                Assert.Contains("AlraLia is running: http://127.0.0.1:" + port + "/", Bridge.Capture(plugin.StatusCommand));
                Assert.Contains("AlraLia stopped.", Bridge.Capture(plugin.StopCommand));
                Assert.Equal("stopped", Bridge.StateStatus());
                Assert.Contains("AlraLia is not running.", Bridge.Capture(plugin.StatusCommand));
                Assert.Contains("AlraLia started: http://127.0.0.1:", Bridge.Capture(plugin.StartCommand));
                Assert.Equal("running", Bridge.StateStatus());
            }
            finally
            {
                plugin.Terminate();
            }
            Assert.Equal("stopped", Bridge.StateStatus());
            using (var client = new TcpClient())
            {
                // Connecting to the same port fails after Terminate, which shows the listener is
                // closed.
                Assert.ThrowsAny<SocketException>(() => client.Connect("127.0.0.1", int.Parse(port)));
            }
        }
    }
}
