/*
 * Stands up an HttpListener on a free loopback port. Its background loop answers every request
 * with one fixed status and body, and before replying it appends a line of method, path, connector
 * header and body to Requests. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DorbeRio.TacticoolConnector.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that gives every request the same reply and records what came.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string BaseAddress = "http://127.0.0.1:" + FreePort();
        public readonly List<string> Requests = new List<string>();

        public LocalServer(int status, string reply)
        {
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, and that is the
                    // loop's only exit.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // A missing X-DorbeRio-Connector header concatenates as nothing, leaving two
                    // spaces between path and body.
                    using (StreamReader body = new StreamReader(context.Request.InputStream))
                        lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.Headers["X-DorbeRio-Connector"] + " " + body.ReadToEnd());
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the probe frees it again for
            // the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
