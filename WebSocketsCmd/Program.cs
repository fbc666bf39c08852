using System;
using System.Configuration;
using System.Net;
using System.Threading;
using WebSocketSharp.Server;

namespace WebSocketsCmd
{
    /// <summary>
    /// The plug-in program: a WebSocket server on this machine at the PORT setting. Each connection
    /// gets its own plug-in module, whose replies go back on that connection.
    /// </summary>
    class Program
    {
        class PluginConnection : WebSocketBehavior
        {
            private readonly InternetExplorerModule.Main module = new InternetExplorerModule.Main();

            public PluginConnection()
            {
                module.PluginEvents.PluginEvent += Send;
            }

            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                module.Execute(e.Data);
            }
        }

        static void Main(string[] args)
        {
            int port = int.Parse(ConfigurationManager.AppSettings["PORT"]);
            WebSocketServer server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.AddWebSocketService<PluginConnection>("/");
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Port " + port + " is taken, so the plug-in ends: " + ex.Message);
                return;
            }
            Console.WriteLine("NORVOVAN-CA Plugin: ws://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
