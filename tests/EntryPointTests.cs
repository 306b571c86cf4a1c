/*
 * Calls the library's HTTP entry points by reflection, marshalled as the database host does, and
 * checks the JSON record each returns. The targets are the shared EchoServer, a listener that
 * never answers, and a TLS listener with a throwaway self-signed certificate. Between them the
 * tests cover four methods with no, basic and bearer auth, file download, 404, timeouts, an empty
 * URL and certificate refusal.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace HttpsRequestWithCertCheck.Tests
{
    /// <summary>
    /// xUnit creates one EchoServer for all tests in this class and disposes it afterwards.
    /// </summary>
    public class EntryPointTests : IClassFixture<EchoServer>
    {
        private readonly EchoServer _server;

        public EntryPointTests(EchoServer aServer) => _server = aServer;

        /// <summary>
        /// Calls an entry point as the PL/SQL host does: strings in as unmanaged pointers, the Int32 timeout last,
        /// the JSON record read back from the returned pointer.
        /// </summary>
        private static HttpResultRecord Call(string aEntryPoint, params object[] aArguments)
        {
            // Only strings become unmanaged pointers; the boxed Int32 timeout passes through, so
            // the finally block frees just the IntPtr entries.
            object[] _arguments = aArguments.Select(a => a is string s ? Marshal.StringToHGlobalAuto(s) : a).ToArray();
            try
            {
                var _record = (IntPtr)typeof(HttpsRequestWithCertCheck).GetMethod(aEntryPoint).Invoke(null, _arguments);
                string _json = Marshal.PtrToStringUni(_record);
                // The caller frees the returned record once it has been copied into a managed
                // string.
                Marshal.FreeHGlobal(_record);
                return JsonConvert.DeserializeObject<HttpResultRecord>(_json);
            }
            finally
            {
                foreach (IntPtr _pointer in _arguments.OfType<IntPtr>())
                    Marshal.FreeHGlobal(_pointer);
            }
        }

        [Theory]
        [InlineData("HttpGetNoAuth", "GET", "", "", "text/plain")]
        [InlineData("HttpGetBasicAuth", "GET", "Basic dXNlcjpwYXNz", "", "user", "pass", "text/plain")]
        [InlineData("HttpGetBearerAuth", "GET", "Bearer tok", "", "tok", "text/plain")]
        [InlineData("HttpDeleteNoAuth", "DELETE", "", "", "text/plain")]
        [InlineData("HttpDeleteBasicAuth", "DELETE", "Basic dXNlcjpwYXNz", "", "user", "pass", "text/plain")]
        [InlineData("HttpDeleteBearerAuth", "DELETE", "Bearer tok", "", "tok", "text/plain")]
        [InlineData("HttpPostNoAuth", "POST", "", "{\"a\":1}", "{\"a\":1}", "application/json")]
        [InlineData("HttpPostBasicAuth", "POST", "Basic dXNlcjpwYXNz", "{\"a\":1}", "{\"a\":1}", "user", "pass", "application/json")]
        [InlineData("HttpPostBearerAuth", "POST", "Bearer tok", "{\"a\":1}", "{\"a\":1}", "tok", "application/json")]
        [InlineData("HttpPutNoAuth", "PUT", "", "é ü", "é ü", "text/plain")]
        [InlineData("HttpPutBasicAuth", "PUT", "Basic dXNlcjpwYXNz", "é ü", "é ü", "user", "pass", "text/plain")]
        [InlineData("HttpPutBearerAuth", "PUT", "Bearer tok", "é ü", "é ü", "tok", "text/plain")]
        public void RequestSendsMethodAuthorizationContentTypeAndBody(string aEntryPoint, string aMethod, string aAuthorization, string aBody, params string[] aArguments)
        {
            // The URL comes first, then the row's strings, then 5000 ms; e.g. HttpPostBasicAuth
            // gets url, body, "user", "pass", "application/json", 5000. Content type is always the
            // row's last string.
            object[] _arguments = new object[] { _server.Url + "items" }.Concat(aArguments).Append(5000).ToArray();

            HttpResultRecord _record = Call(aEntryPoint, _arguments);

            Assert.Equal(0, _record.ResponseStatus);
            Assert.Equal(200, _record.ResponseCode);
            // Rebuilds EchoServer's answer. No-auth rows expect an empty Authorization line, and
            // GET and DELETE rows expect an empty body line.
            Assert.Equal(string.Join("\n", aMethod, aAuthorization, aArguments.Last(), aBody), _record.ResponseBody);
        }

        [Fact]
        public void DownloadWritesTheBodyToTheDestination()
        {
            string _destination = Path.GetTempFileName();

            // GetTempFileName has already created an empty file, so the check below shows the
            // download overwrote it.
            HttpResultRecord _record = Call("HttpDownloadFile", _server.Url + "f.txt", _destination, 5000);

            Assert.Equal(0, _record.ResponseStatus);
            Assert.Equal("GET\n\n\n", File.ReadAllText(_destination));
            File.Delete(_destination);
        }

        [Fact]
        public void NotFoundGivesProtocolErrorWithCodeAndBody()
        {
            // A random path that does not exist, so the final assertion can show a failed download
            // leaves no file.
            string _destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            foreach (HttpResultRecord _record in new[] {
                Call("HttpGetNoAuth", _server.Url + "missing", "text/plain", 5000),
                Call("HttpDownloadFile", _server.Url + "missing", _destination, 5000) })
            {
                // Both the plain request and the download report a 404 as ProtocolError, still
                // carrying the server's code and body.
                Assert.Equal((int)WebExceptionStatus.ProtocolError, _record.ResponseStatus);
                Assert.Equal(404, _record.ResponseCode);
                Assert.Equal("nothing here", _record.ResponseBody);
            }
            Assert.False(File.Exists(_destination));
        }

        [Fact]
        public void SilentServerGivesTimeout()
        {
            // The OS accepts connections into the backlog, but nothing ever reads or replies.
            var _silent = new TcpListener(IPAddress.Loopback, 0);
            _silent.Start();
            try
            {
                string _url = "http://127.0.0.1:" + ((IPEndPoint)_silent.LocalEndpoint).Port + "/";
                var _clock = System.Diagnostics.Stopwatch.StartNew();
                foreach (HttpResultRecord _record in new[] {
                    Call("HttpGetNoAuth", _url, "text/plain", 300),
                    Call("HttpDownloadFile", _url, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), 300) })
                {
                    // With no response at all, the status is Timeout and the code stays 0.
                    Assert.Equal((int)WebExceptionStatus.Timeout, _record.ResponseStatus);
                    Assert.Equal(0, _record.ResponseCode);
                }
                // Both 300 ms calls together must end well inside 5000 ms.
                Assert.True(_clock.ElapsedMilliseconds < 5000);
            }
            finally
            {
                _silent.Stop();
            }
        }

        [Fact]
        public void EmptyUrlIsReportedAsUnknownError()
        {
            // The failure is expected as UnknownError with the message in the body, not as a
            // thrown exception.
            HttpResultRecord _record = Call("HttpGetNoAuth", "", "text/plain", 5000);

            Assert.Equal((int)WebExceptionStatus.UnknownError, _record.ResponseStatus);
            Assert.StartsWith("PerformHttp has encountered an error:", _record.ResponseBody);
        }

        [Fact]
        public void SelfSignedHttpsServerIsRefusedEvenWhenTheProcessAcceptsAll()
        {
            // Valid from yesterday to tomorrow, so its dates give no reason for rejection.
            using var _key = RSA.Create(2048);
            using var _certificate = new CertificateRequest("CN=127.0.0.1", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            string _url = "https://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/f.txt";
            Task.Run(() => ServeHttps(_listener, _certificate));
            string _destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The process-wide callback is set to accept every certificate and restored in
            // finally, so later tests keep the previous one.
            RemoteCertificateValidationCallback _previous = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            try
            {
                foreach (HttpResultRecord _record in new[] {
                    Call("HttpGetNoAuth", _url, "text/plain", 5000),
                    Call("HttpDownloadFile", _url, _destination, 5000) })
                {
                    // Any non-zero status counts as refusal; code 0 shows that no HTTP response
                    // was read.
                    Assert.NotEqual(0, _record.ResponseStatus);
                    Assert.Equal(0, _record.ResponseCode);
                }
                Assert.False(File.Exists(_destination));

                // The same request without the entry points' own check is let through.
                using (var _response = (HttpWebResponse)WebRequest.Create(_url).GetResponse())
                    Assert.Equal(HttpStatusCode.OK, _response.StatusCode);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = _previous;
                _listener.Stop();
            }
        }

        /// <summary>
        /// Completes the TLS handshake, reads up to the blank line that ends the headers, then
        /// sends a fixed 200 with body ok. Errors on one connection, such as a refused handshake,
        /// are swallowed so accepting continues until Stop makes the accept throw.
        /// </summary>
        private static async Task ServeHttps(TcpListener aListener, X509Certificate2 aCertificate)
        {
            while (true)
            {
                TcpClient _client;
                try { _client = await aListener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }

                try
                {
                    using var _ssl = new SslStream(_client.GetStream());
                    await _ssl.AuthenticateAsServerAsync(aCertificate);
                    var _reader = new StreamReader(_ssl);
                    // ReadLineAsync returns an empty string at the header terminator and null at
                    // end of stream, and either ends the loop.
                    while (!string.IsNullOrEmpty(await _reader.ReadLineAsync())) { }
                    byte[] _answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    await _ssl.WriteAsync(_answer, 0, _answer.Length);
                }
                catch (Exception) { }
                finally { _client.Dispose(); }
            }
        }
    }
}
