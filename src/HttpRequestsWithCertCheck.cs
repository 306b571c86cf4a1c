/*
 * Exposes static entry points that take unmanaged string pointers, run an HTTP GET, DELETE, POST
 * or PUT (with no authorization, Basic or Bearer) or a file download, and return a pointer to a
 * UTF-16 JSON string describing the outcome. Each entry point converts its pointers to strings,
 * builds any Authorization header, and delegates to PerformHttp or DownloadFile. Both of those set
 * the process-wide ServicePointManager.SecurityProtocol to TLS 1.0, 1.1 and 1.2 before each
 * request, and they accept a server certificate only when it has no SSL policy errors. Failures at
 * each stage become the same HttpResultRecord JSON shape instead of exceptions, so the caller
 * always receives a status, a code and a body unless MarshalString itself fails.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;


namespace HttpsRequestWithCertCheck
{
    /// <summary>
    /// Represents the results of an HTTPS request, as a record containing the ResponseStatus, ResponseCode, and ResponseBody
    /// </summary>
    public class HttpResultRecord
    {
        /// <summary>
        /// Integer value of a WebExceptionStatus. It is Success when the request returned normally,
        /// ProtocolError when the server answered with an error code, the WebException's own status
        /// for other transport failures, and UnknownError for any other exception.
        /// </summary>
        public int ResponseStatus { get; set; }
        /// <summary>
        /// HTTP status code as an integer, or 0 when no response was obtained. It is also 0 after a
        /// successful DownloadFile, which never records the code.
        /// </summary>
        public int ResponseCode { get; set; }
        /// <summary>
        /// Response text or an exception message. PerformHttp and DownloadFile substitute "" for
        /// null, so the JSON carries a string here rather than null.
        /// </summary>
        public string ResponseBody { get; set; }
    }

    /// <summary>
    /// Provides access to leveraging the Microsoft HTTPS transport stack from PL/SQL
    /// </summary>
    public class HttpsRequestWithCertCheck
    {
        #region PL/SQL Entry Points

        /// <summary>
        /// Emulates a GET Request with no Authentication
        /// </summary>
        public static IntPtr HttpGetNoAuth(IntPtr aUrl,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            // The two nested try blocks separate the failure sources: the outer one reports errors
            // while reading the input pointers, and the inner one reports errors escaping
            // PerformHttp. Either way the caller gets JSON with code 0 instead of an exception
            // crossing the boundary.
            string _result;

            try
            {
                // PtrToStringAuto reads the pointer as a null-terminated UTF-16 string on Windows,
                // matching the StringToHGlobalUni used for the return value.
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // The null body means no request stream is opened, and the null authorization
                    // header means no Authorization header is sent.
                    _result = PerformHttp("GET", _url, null, null, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    // PerformHttp catches errors from GetResponse itself, so this only sees
                    // earlier failures. Examples are a malformed or non-HTTP URL, a timeout below
                    // -1 rejected by HttpWebRequest.Timeout, or a failure opening or writing the
                    // request stream.
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                // Reached only when converting the input pointers throws. No request has been
                // attempted at this point.
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));               
            }

            // The returned block is unmanaged memory owned by the receiver, which must release it
            // with FreeHGlobal; nothing in this class frees it.
            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a GET Request with Basic Auth
        /// </summary>
        public static IntPtr HttpGetBasicAuth(IntPtr aUrl,
            IntPtr aAuthUsername,
            IntPtr aAuthPassword,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _username = Marshal.PtrToStringAuto(aAuthUsername);
                string _password = Marshal.PtrToStringAuto(aAuthPassword);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // Example: username "user" and password "pass" give "user:pass", which becomes
                    // "Basic dXNlcjpwYXNz". Encoding.ASCII replaces any non-ASCII character with
                    // '?', and a null username or password concatenates as an empty string.
                    byte[] _encodedUsernamePassword = System.Text.Encoding.ASCII.GetBytes(_username + ":" + _password);
                    string _authorizationHeader = "Basic " + System.Convert.ToBase64String(_encodedUsernamePassword);

                    // The same request path as HttpGetNoAuth, with the Basic header attached.
                    _result = PerformHttp("GET", _url, null, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {               
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));                
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a GET Request with Bearer Auth
        /// </summary>
        public static IntPtr HttpGetBearerAuth(IntPtr aUrl,
            IntPtr aAuthBearerToken,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _bearerToken = Marshal.PtrToStringAuto(aAuthBearerToken);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // A null token still produces "Bearer ", which is non-empty, so PerformHttp
                    // sends the header anyway.
                    string _authorizationHeader = "Bearer " + _bearerToken;
                    _result = PerformHttp("GET", _url, null, _authorizationHeader, _contentType, aTimeout);

                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));                
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a DELETE Request with No Authentication
        /// </summary>
        public static IntPtr HttpDeleteNoAuth(IntPtr aUrl,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // DELETE sends no body, like GET. The error handling matches HttpGetNoAuth.
                    _result = PerformHttp("DELETE", _url, null, null, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));               
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a DELETE Request with Basic Auth
        /// </summary>
        public static IntPtr HttpDeleteBasicAuth(IntPtr aUrl,
            IntPtr aAuthUsername,
            IntPtr aAuthPassword,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _username = Marshal.PtrToStringAuto(aAuthUsername);
                string _password = Marshal.PtrToStringAuto(aAuthPassword);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    byte[] _encodedUsernamePassword = System.Text.Encoding.ASCII.GetBytes(_username + ":" + _password);
                    string _authorizationHeader = "Basic " + System.Convert.ToBase64String(_encodedUsernamePassword);

                    // The Basic header is built exactly as in HttpGetBasicAuth.
                    _result = PerformHttp("DELETE", _url, null, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a DELETE Request with Bearer Auth
        /// </summary>
        public static IntPtr HttpDeleteBearerAuth(IntPtr aUrl,
            IntPtr aAuthBearerToken,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);                
                string _bearerToken = Marshal.PtrToStringAuto(aAuthBearerToken);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    string _authorizationHeader = "Bearer " + _bearerToken;
                    // The Bearer header is built exactly as in HttpGetBearerAuth, including the
                    // "Bearer " result for a null token.
                    _result = PerformHttp("DELETE", _url, null, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }
            
            return MarshalString(_result);
        }


        /// <summary>
        /// Emulates a POST Request with No Authentication
        /// </summary>
        public static IntPtr HttpPostNoAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // PerformHttp UTF-8 encodes the body. A null or empty body skips the request
                    // stream entirely, so the POST goes out with no content.
                    _result = PerformHttp("POST", _url, _body, null, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a POST Request with Basic Auth
        /// </summary>
        public static IntPtr HttpPostBasicAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aAuthUsername,
            IntPtr aAuthPassword,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _username = Marshal.PtrToStringAuto(aAuthUsername);
                string _password = Marshal.PtrToStringAuto(aAuthPassword);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    byte[] _encodedUsernamePassword = System.Text.Encoding.ASCII.GetBytes(_username + ":" + _password);
                    string _authorizationHeader = "Basic " + System.Convert.ToBase64String(_encodedUsernamePassword);

                    // Body and Basic header are both passed through. The header is written before
                    // the body stream is opened.
                    _result = PerformHttp("POST", _url, _body, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a POST Request with Bearer Auth
        /// </summary>
        public static IntPtr HttpPostBearerAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aAuthBearerToken,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _bearerToken = Marshal.PtrToStringAuto(aAuthBearerToken);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    string _authorizationHeader = "Bearer " + _bearerToken;
                    // A POST with the Bearer header. The body rules are the same as in
                    // HttpPostNoAuth.
                    _result = PerformHttp("POST", _url, _body, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }
            
            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a PUT Request with No Authentication
        /// </summary>
        public static IntPtr HttpPutNoAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    // PUT goes through the same body path as POST, so an empty body again means no
                    // content is written.
                    _result = PerformHttp("PUT", _url, _body, null, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));                    
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a PUT Request with Basic Auth
        /// </summary>
        public static IntPtr HttpPutBasicAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aAuthUsername,
            IntPtr aAuthPassword,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _username = Marshal.PtrToStringAuto(aAuthUsername);
                string _password = Marshal.PtrToStringAuto(aAuthPassword);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    byte[] _encodedUsernamePassword = System.Text.Encoding.ASCII.GetBytes(_username + ":" + _password);
                    string _authorizationHeader = "Basic " + System.Convert.ToBase64String(_encodedUsernamePassword);

                    // The Basic header construction is shared in form with the other Basic entry
                    // points.
                    _result = PerformHttp("PUT", _url, _body, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);
        }

        /// <summary>
        /// Emulates a PUT Request with Bearer Auth
        /// </summary>
        public static IntPtr HttpPutBearerAuth(IntPtr aUrl,
            IntPtr aBody,
            IntPtr aAuthBearerToken,
            IntPtr aContentType,
            Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _body = Marshal.PtrToStringAuto(aBody);
                string _bearerToken = Marshal.PtrToStringAuto(aAuthBearerToken);
                string _contentType = Marshal.PtrToStringAuto(aContentType);

                try
                {
                    string _authorizationHeader = "Bearer " + _bearerToken;
                    // The Bearer header construction is shared in form with the other Bearer entry
                    // points.
                    _result = PerformHttp("PUT", _url, _body, _authorizationHeader, _contentType, aTimeout);
                }
                catch (Exception ex)
                {
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }
            
            return MarshalString(_result);
        }

        /// <summary>
        /// Downloads the URL straight to a file path on the machine running this code and returns
        /// the same JSON shape as the request entry points. Its timeout is applied per request
        /// through WebClientEx.
        /// </summary>
        public static IntPtr HttpDownloadFile(IntPtr aUrl, IntPtr aDestination, Int32 aTimeout)
        {
            string _result;

            try
            {
                string _url = Marshal.PtrToStringAuto(aUrl);
                string _destination = Marshal.PtrToStringAuto(aDestination);

                try
                {
                    // The destination path is passed through unchanged. Relative paths resolve
                    // against the process's current directory.
                    _result = DownloadFile(_url, _destination, aTimeout);
                }
                catch (Exception ex)
                {
                    // DownloadFile catches its own exceptions, so this catch only guards against
                    // something escaping it. The message keeps the same "PerformHttp" prefix as
                    // the other entry points.
                    _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("PerformHttp has encountered an error: {0}", ex.Message));
                }

            }
            catch (Exception ex)
            {
                _result = CreateHttpResponseString((int)WebExceptionStatus.UnknownError, 0, String.Format("Failed to marshal input: {0}", ex.Message));
            }

            return MarshalString(_result);            
        }

        #endregion

        #region Helper functions
        /// <summary>
        /// Wraps the results of an HTTP operation as a JSON SerializedObject
        /// </summary>
        protected static string CreateHttpResponseString(int aResponseStatus, int aResponseCode, string aResponseBody)
        {
            // With Newtonsoft's default settings this serializes as
            // {"ResponseStatus":…,"ResponseCode":…,"ResponseBody":…}. A null body would appear as
            // null, which is why callers pass "" instead.
            HttpResultRecord _result = new HttpResultRecord()
            {
                ResponseStatus = aResponseStatus,
                ResponseCode = aResponseCode,
                ResponseBody = aResponseBody
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(_result);
        }

        /// <summary>
        /// Helper function to marshal the input back to a pointer for return to PL/SQL
        /// </summary>
        protected static IntPtr MarshalString(string aValue)
        {
            // StringToHGlobalUni copies the string as UTF-16 with a terminating null into memory
            // allocated from the global heap.
            try
            {
                return Marshal.StringToHGlobalUni(aValue);
            }
            catch
            {
                // An allocation failure returns a null pointer instead of throwing, so the caller
                // must treat IntPtr.Zero as "no result at all".
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Certificate Validation Handler
        /// </summary>
        protected static bool ValidateRemoteCertificate(object aSender,
                                                    X509Certificate aCertificate,
                                                    X509Chain aChain,
                                                    SslPolicyErrors aPolicyErrors)
        {
            // Returns true only when SslPolicyErrors is None. A name mismatch, a missing
            // certificate or any chain error rejects the handshake, and GetResponse then fails
            // with a WebException instead of returning a response.
            return aPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Performs the given HTTPs Request
        /// </summary>
        protected static string PerformHttp(string aMethod, string aUrl, string aBody, string aAuthorizationHeader, string aContentType, Int32 aTimeout)
        {
            //http://msdn.microsoft.com/en-us/library/bb985167.aspx
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;			
            // The SecurityProtocol assignment just above is a static setting and affects every
            // later request in the process. WebRequest.Create returns a different WebRequest
            // subclass for non-HTTP schemes, and this cast would then throw to the entry point's
            // inner catch.
            HttpWebRequest _request = (HttpWebRequest)WebRequest.Create(aUrl);

            _request.Method = aMethod;
            _request.ContentType = aContentType;
            // HttpWebRequest.Timeout is in milliseconds, so 30000 means 30 seconds and -1 means
            // infinite. Values below -1 throw here, and the limit covers both GetRequestStream and
            // GetResponse.
            _request.Timeout = aTimeout;

            // The callback is attached to this request only, so it does not change the certificate
            // handling of other requests in the process.
            _request.ServerCertificateValidationCallback += ValidateRemoteCertificate;                

            if (!String.IsNullOrEmpty(aAuthorizationHeader))
            {
                // An empty or null header string sends nothing, so the no-auth entry points
                // produce no Authorization header.
                _request.Headers["Authorization"] = aAuthorizationHeader;
            }

            // GET and DELETE always pass null here. The request stream must be written and closed
            // before GetResponse is called.
            if (!String.IsNullOrEmpty(aBody))
            {
                // The bytes carry no byte-order mark. The charset is not added to ContentType, so
                // the caller's content type must already match UTF-8.
                byte[] _encodedBody = new UTF8Encoding().GetBytes(aBody);

                // Disposing the stream finishes the body upload. It sits outside the try below, so
                // failures here propagate to the entry point rather than being turned into a
                // status.
                using (Stream _requestStream = _request.GetRequestStream())
                {
                    _requestStream.Write(_encodedBody, 0, _encodedBody.Length);
                }
            }

            // These defaults survive into the result when an exception prevents them being set. A
            // null code becomes 0 and a null body becomes "".
            WebExceptionStatus _status = WebExceptionStatus.UnknownError;
            HttpStatusCode? _responseCode = null;
            string _responseBody = null;
            try
            {
                try
                {
                    // HttpWebRequest follows redirects by default, so a success here reports the
                    // final response. Status codes of 400 and above throw a WebException instead
                    // of returning.
                    using (HttpWebResponse _response = (HttpWebResponse)_request.GetResponse())
                    using (StreamReader _reader = new StreamReader(_response.GetResponseStream()))
                    {
                        _status = WebExceptionStatus.Success;
                        _responseCode = _response.StatusCode;
                        // StreamReader decodes as UTF-8 by default, detecting a byte-order mark if
                        // present. It ignores any charset the server declares.
                        _responseBody = _reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    // Transport failures keep their specific status, such as Timeout or
                    // NameResolutionFailure, with code 0 and an empty body.
                    _status = ex.Status;

                    //Check if we received a code in the 4xx or 5xx range.  If so, then we can extract the code and body from the response.
                    if( _status == WebExceptionStatus.ProtocolError  )
                    {
                        // ex.Response can be null even for ProtocolError, in which case only the
                        // status is reported.
                        HttpWebResponse _response = ex.Response as HttpWebResponse;

                        if (_response != null)
                        {
                            _responseCode = _response.StatusCode;
                            
                            using (StreamReader _reader = new StreamReader(_response.GetResponseStream()))                        
                            {
                                // The server's error body, for example a JSON error document, is
                                // returned to the caller as ResponseBody.
                                _responseBody = _reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches non-WebException errors from GetResponse and errors while reading an
                // error body. In the latter case _responseCode keeps the code already read, so the
                // result pairs UnknownError with a real HTTP code and the exception message.
                _status = WebExceptionStatus.UnknownError;
                _responseBody = ex.Message;
            }

            // Example: a 404 with body "not found" gives ResponseStatus equal to ProtocolError's
            // integer, ResponseCode 404 and ResponseBody "not found". A timeout gives the Timeout
            // status, code 0 and "".
            return CreateHttpResponseString((int)_status, (int)_responseCode.GetValueOrDefault(), _responseBody ?? "");
        }

        /// <summary>
        /// The same status handling as PerformHttp, but WebClient writes the response body to
        /// aDestination. On success only the status is set, so ResponseCode is 0 and ResponseBody
        /// is "".
        /// </summary>
        protected static string DownloadFile(string aUrl, string aDestination, Int32 aTimeout)
        {
            //http://msdn.microsoft.com/en-us/library/bb985167.aspx
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            WebExceptionStatus _status = WebExceptionStatus.UnknownError;
            HttpStatusCode? _responseCode = null;
            string _responseBody = null;
            
            try
            {
                // Disposing the client releases it after the download. Its Timeout is copied into
                // each request by WebClientEx.GetWebRequest.
                using (WebClientEx _webClient = new WebClientEx() { Timeout = aTimeout })
                {
                    _webClient.DownloadFile(aUrl, aDestination);
                    // Set only after DownloadFile returns, so any failure leaves the status to the
                    // catch blocks below.
                    _status = WebExceptionStatus.Success;
                }
            }
            catch (WebException ex)
            {
                // Transport-level failures such as a refused connection or a rejected certificate
                // keep the WebException's own status.
                _status = ex.Status;

                //Check if we received a code in the 4xx or 5xx range.  If so, then we can extract the code and body from the response.
                if (_status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse _response = ex.Response as HttpWebResponse;

                    if (_response != null)
                    {
                        // The error code and body come from the failed response, as in
                        // PerformHttp.
                        _responseCode = _response.StatusCode;

                        using (StreamReader _reader = new StreamReader(_response.GetResponseStream()))
                        {
                            _responseBody = _reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches non-web errors such as a bad destination path or a denied write. Their
                // message becomes the body.
                _status = WebExceptionStatus.UnknownError;
                _responseBody = ex.Message;
            }

            // Builds the same record that CreateHttpResponseString would produce from these three
            // values.
            var _result = new HttpResultRecord()
            {
                ResponseStatus = (int)_status,
                ResponseCode = (int)_responseCode.GetValueOrDefault(),
                ResponseBody = _responseBody ?? ""
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(_result);            
        }

        #endregion

    }

    /// <summary>
    /// A WebClient whose requests carry a per-request timeout and the same certificate rule used by
    /// PerformHttp.
    /// </summary>
    internal class WebClientEx: WebClient
    {
        /// <summary>
        /// Milliseconds, copied onto each request. The int default of 0 applies if it is never set,
        /// but DownloadFile always sets it.
        /// </summary>
        public Int32 Timeout { get; set; }

        /// <summary>
        /// Override the WebClient GetWebRequest to validate the server certificate against the SSL Policy
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
			// The request is built here rather than by calling base.GetWebRequest, so the timeout
			// and callback set below are the only settings added to it.
			HttpWebRequest _request = (HttpWebRequest)WebRequest.Create(address);

            _request.Timeout = Timeout;
            // Per-request callback, so the rule applies only to this client's downloads.
            _request.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            return _request;
        }

        /// <summary>
        /// Certificate Validation Handler
        /// </summary>
        protected static bool ValidateRemoteCertificate(object aSender,
                                                   X509Certificate aCertificate,
                                                   X509Chain aChain,
                                                   SslPolicyErrors aPolicyErrors)
        {
            // The same rule as HttpsRequestWithCertCheck.ValidateRemoteCertificate: any SSL policy
            // error rejects the certificate.
            return aPolicyErrors == SslPolicyErrors.None;
        }
    }
}
