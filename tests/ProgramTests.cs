/*
 * Starts Update.exe under mono from the build's bin folder and talks over WebSockets to the
 * plug-in server it leaves running, on the port read from the program's config file. Each client
 * gets its own reply queue, filled by its OnMessage handler, so Ask waits for the answer on the
 * connection that sent the request. Dispose kills the server by program name so the port is free
 * for the next run.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Update.exe and the plug-in program it starts, run from the shared output folder with mono.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The bin folder two levels above the test binaries, holding the programs and their config
        /// file.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin"));
        private readonly ConcurrentDictionary<WebSocket, BlockingCollection<string>> replies = new ConcurrentDictionary<WebSocket, BlockingCollection<string>>();

        public void Dispose()
        {
            // pkill -f matches the whole command line, where the program's name follows mono.
            Process.Start("pkill", "-f \"NORVOVAN-CA Plugin.exe\"").WaitForExit();
        }

        private static string Setting(string key)
        {
            // Reads an appSettings value; Single throws if the key is missing or repeated.
            return XDocument.Load(Bin + "/NORVOVAN-CA Plugin.exe.config").Descendants("add").Single(a => (string)a.Attribute("key") == key).Attribute("value").Value;
        }

        private static Process Mono(string program)
        {
            // Standard output is captured so a test can read what the program printed.
            return Process.Start(new ProcessStartInfo("mono", "\"" + program + "\"") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true });
        }

        private WebSocket Connect()
        {
            WebSocket client = new WebSocket("ws://127.0.0.1:" + Setting("PORT") + "/");
            replies[client] = new BlockingCollection<string>();
            // Messages go into this client's own queue, so a reply sent on the wrong connection
            // shows up as a leftover.
            client.OnMessage += (s, e) => replies[client].Add(e.Data);
            // Retries Connect up to 100 times, 200 ms apart, about 20 seconds, while the server
            // starts; the client is returned even if it never opened.
            for (int i = 0; i < 100 && client.ReadyState != WebSocketState.Open; i++)
            {
                Thread.Sleep(200);
                client.Connect();
            }
            return client;
        }

        private string Ask(WebSocket client, string request)
        {
            client.Send(request);
            string reply;
            // Waits up to 30 seconds for the next message on this client.
            Assert.True(replies[client].TryTake(out reply, 30000), "no reply to " + request);
            return reply;
        }

        [Fact]
        public void UpdateStartsThePluginWhichAnswersEachConnectionOnItsOwn()
        {
            // Update.exe must exit within 30 seconds while the plug-in it started keeps running.
            Assert.True(Mono("Update.exe").WaitForExit(30000));
            using (WebSocket first = Connect())
            using (WebSocket second = Connect())
            {
                Assert.Equal(Setting("VERSION") + "|one", Ask(first, "{\"serviceName\":11,\"parameter\":[],\"callBack\":\"one\"}"));
                Assert.Contains("Message format is not valid!", Ask(second, "{\"serviceName\":"));
                Assert.Contains("Domain is not valid", Ask(first, "{\"serviceName\":2,\"parameter\":[],\"callBack\":\"one\",\"domain\":\"https://shop.example.com\"}"));
                // After three requests and three replies taken, neither queue may hold another
                // message.
                Assert.Equal(0, replies[first].Count + replies[second].Count);
            }

            // A second copy cannot use the port the first one holds, so it must exit within 30
            // seconds and print that the port is taken.
            Process another = Mono("NORVOVAN-CA Plugin.exe");
            Assert.True(another.WaitForExit(30000));
            Assert.Contains("is taken", another.StandardOutput.ReadToEnd());
        }
    }
}
