/*
 * Gives the ApiService and update tests a real HTTP endpoint. The constructor picks a free
 * loopback port, starts an HttpListener on it and runs ServeAsync in the background, which logs
 * each request into Requests and replies with the handler's status and body. Dispose closes the
 * listener, which ends the serving loop. The assembly attribute turns off parallel test runs,
 * since the test classes change process-wide environment variables and static settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaVan.Tests
{
    /// <summary>
    /// A small HTTP listener on 127.0.0.1 that answers each request with what the test's handler returns.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, string, (int Status, string Body)> _handler;

        public LocalHttpServer(Func<string, string, (int Status, string Body)> handler)
        {
            // Binding port 0 lets the system choose a free port, which is read back and released
            // so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}";
            _handler = handler;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>Each request as "METHOD /path?query body".</summary>
        public List<string> Requests { get; } = new List<string>();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Throws once Dispose closes the listener, and the catch then ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Example: a poll is recorded as "GET /api/auth/google/poll?state=st%2F1 ", where
                // the trailing space stands before the empty body.
                string request = $"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}";
                // Locked because the tests read Requests from their own thread while this loop
                // adds to it.
                lock (Requests)
                {
                    Requests.Add(request + " " + body);
                }

                // The handler receives the method and path as its first argument and the body as
                // its second.
                var (status, responseBody) = _handler(request, body);
                byte[] bytes = Encoding.UTF8.GetBytes(responseBody);
                context.Response.StatusCode = status;
                // Always declared as JSON, even for plain-text bodies such as "down".
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
