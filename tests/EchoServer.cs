/*
 * Runs a loopback HTTP listener as a shared test fixture. The constructor picks a free port,
 * starts listening and leaves the accept loop running on a background task until Dispose closes
 * the listener. Each reply echoes the request on separate lines so a test can compare one string;
 * the path /missing gets a 404 with a fixed body instead.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HttpsRequestWithCertCheck.Tests
{
    /// <summary>
    /// Test helper: an HttpListener on 127.0.0.1 that answers with what it received
    /// (method, Authorization, Content-Type, body, one per line), or with a 404 and a body on /missing.
    /// </summary>
    public sealed class EchoServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public EchoServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Not awaited: the loop lives as long as the fixture and returns once GetContextAsync
            // throws after Close.
            Task.Run(Serve);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose an unused port, which is read back and released for
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var request = context.Request;
                string received = new StreamReader(request.InputStream).ReadToEnd();
                bool missing = request.Url.AbsolutePath == "/missing";
                // A missing header or content type is null, which string.Join writes as an empty
                // line, so a GET with no auth, type or body echoes "GET\n\n\n".
                string answer = missing
                    ? "nothing here"
                    : string.Join("\n", request.HttpMethod, request.Headers["Authorization"], request.ContentType, received);

                context.Response.StatusCode = missing ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
