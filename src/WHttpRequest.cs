/*
 * Provides a base for HTTP calls made through HttpWebRequest. A derived class builds a request
 * with CreateHttpWebRequest, which copies the Headers dictionary, sets a JSON content type and
 * applies the proxy, op-id and timeout settings. The request then goes to GetHttpWebResponse,
 * which reads the body as text, or to HttpDownload, which streams it into a file. Both get the
 * response through GetWebResponse, either by blocking or by waiting on the asynchronous call for
 * up to 90 seconds. Results come back as state rather than return values: LastReturnCode holds the
 * HTTP status, or 1 when no response could be read. HandleWebException fills LastReturnCode,
 * XRateLimit and LastException from a WebException passed to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace weldaVo.Work.Tools
{
    public abstract class WHttpRequest
    {
        /// <summary>
        /// Size of the copy buffer used by HttpDownload: 81,920 bytes (80 × 1024).
        /// </summary>
        protected const int BUFFER_SIZE = 1024 * 80;
        /// <summary>
        /// Wait limit in milliseconds (90 seconds), used only on the asynchronous path in
        /// GetWebResponse; the Timeout property does not change it.
        /// </summary>
        protected const int HTTP_TIMEOUT = 90 * 1000;

        /// <summary>
        /// Extra headers copied onto each request in CreateHttpWebRequest with Headers.Set, which
        /// replaces any value the request already holds for that name.
        /// </summary>
        public Dictionary<string, string> Headers { get; protected set; }

        protected WHttpRequest()
        {
            LastReturnCode = 0;
            Headers = new Dictionary<string, string>();
            // Runs on every construction, but only the first call in the process changes
            // ServicePointManager.
            SetSecurityProtocol();
        }

        /// <summary>
        /// Null until SetSecurityProtocol first runs, then true; only the value true causes the
        /// early return.
        /// </summary>
        private static bool? _initSecurityProtocol;

        public static void SetSecurityProtocol()
        {
            if (true == _initSecurityProtocol)
            {
                return;
            }
            // The flag is set before the assignment, so later calls return without touching
            // ServicePointManager again.
            _initSecurityProtocol = true;

            // Assignment replaces the process-wide protocol set with TLS 1.2 alone rather than
            // adding it to what was enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public string OpId { get; set; }

        /// <summary>
        /// HTTP status of the last completed call, or 1 when no response or stream was obtained; 0
        /// until the first call.
        /// </summary>
        public int LastReturnCode { get; protected set; }

        /// <summary>
        /// Seconds value of the x-ratelimit-reset header from the last 429 response; set to 0 when
        /// that header is missing or not an integer, and left unchanged by other status codes.
        /// </summary>
        public int XRateLimit { get; protected set; }

        public Exception LastException { get; protected set; }

        /// <summary>
        /// Request timeout in milliseconds; only values above zero are applied, so 0 keeps the
        /// HttpWebRequest default.
        /// </summary>
        public int Timeout { get; set; }

        protected virtual HttpWebRequest CreateHttpWebRequest(string requestUriString)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
            foreach (var header in Headers)
            {
                httpRequest.Headers.Set(header.Key, header.Value);
            }
            httpRequest.ContentType = "application/json; charset=utf8";
            ApplyCommonRequestSettings(httpRequest);
            return httpRequest;
        }

        protected void ApplyCommonRequestSettings(HttpWebRequest request)
        {
            // Every request uses the system proxy; default network credentials are attached only
            // when WOptionsSettings enables it.
            request.Proxy = WebRequest.GetSystemWebProxy();
            if (request.Proxy != null && WOptionsSettings.UseDefaultCredentialsForAuthenticatedProxy)
            {
                request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            // The op-id header is sent only when OpId is non-empty.
            if (!string.IsNullOrEmpty(OpId))
            {
                request.Headers.Add("op-id: " + OpId);
            }
            if (Timeout > 0)
            {
                request.Timeout = Timeout;
            }
        }

        protected void AddCookie(HttpWebRequest httpRequest, Cookie cookie)
        {
            if (httpRequest == null)
            {
                throw new ArgumentNullException("httpRequest");
            }
            // The container is created lazily, so cookies added in several calls accumulate on the
            // same request.
            if (httpRequest.CookieContainer == null)
            {
                httpRequest.CookieContainer = new CookieContainer();
            }
            httpRequest.CookieContainer.Add(cookie);
        }

        protected virtual void GetHttpWebResponse(HttpWebRequest request, ref string responseAsJson)
        {
            GetHttpWebResponse(request, ref responseAsJson, false);
        }

        protected virtual void GetHttpWebResponse(HttpWebRequest request, ref string responseAsJson, bool asyncCall)
        {
            // Cleared first, so callers never see text from an earlier call when this method
            // returns early.
            responseAsJson = string.Empty;

            // Disposing the response releases the connection. An exception from GetWebResponse,
            // such as a WebException for an error status, propagates to the caller, which can pass
            // it to HandleWebException.
            using (var httpResponse = GetWebResponse(request, asyncCall))
            {
                if (httpResponse == null)
                {
                    LastReturnCode = 1;
                    Log.Error("Failed to get response, GetWebResponse() returned null");
                    return;
                }

                var stream = httpResponse.GetResponseStream();
                if (stream == null)
                {
                    LastReturnCode = 1;
                    Log.Error("Failed to read response, GetResponseStream() returned null");
                    return;
                }

                using (var reader = WorkStreamReader.CreateInstanceFromStream(stream))
                {
                    responseAsJson = reader.ReadToEnd();
                }

                // The status code is recorded only after the whole body was read.
                LastReturnCode = (int)httpResponse.StatusCode;
            }

            Log.Debug("response: " + responseAsJson);
        }
        protected virtual void HttpDownload(HttpWebRequest request, string localFilePath)
        {
            HttpDownload(request, localFilePath, false);
        }

        protected virtual void HttpDownload(HttpWebRequest request, string localFilePath, bool asyncCall)
        {
            using (var httpResponse = GetWebResponse(request, asyncCall))
            {
                if (httpResponse == null)
                {
                    LastReturnCode = 1;
                    Log.Error("Failed to get response, GetWebResponse() returned null");
                    return;
                }

                var stream = httpResponse.GetResponseStream();
                if (stream == null)
                {
                    LastReturnCode = 1;
                    Log.Error("Failed to read response, GetResponseStream() returned null");
                    return;
                }

                // Copies in BUFFER_SIZE chunks until Read returns 0; FileMode.Create truncates any
                // existing file at localFilePath.
                using (var inputStream = WorkStream.CreateInstance(stream)) 
                using (var outputStream= WorkFileStream.CreateStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[BUFFER_SIZE];
                    int read;
                    while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outputStream.Write(buffer, 0, read);
                    }
                }
                // The hook runs after the file streams are closed but while the response is still
                // open, so an override can still read the response headers.
                OnDownloadComplete(httpResponse);
                LastReturnCode = (int)httpResponse.StatusCode;
            }
        }

        /// <summary>
        /// Does nothing by default; derived classes override it.
        /// </summary>
        protected virtual void OnDownloadComplete(HttpWebResponse response)
        {
        }

        protected virtual HttpWebResponse GetWebResponse(HttpWebRequest request, bool asyncCall)
        {
            HttpWebResponse httpResponse;
            if (asyncCall)
            {
                var responseTask = request.GetResponseAsync();
                // Wait returns false once HTTP_TIMEOUT ms have passed. A faulted task makes Wait
                // throw an AggregateException that wraps the original WebException.
                if (!responseTask.Wait(HTTP_TIMEOUT))
                {
                    throw new TimeoutException("Getting response times out!");
                }

                // The as cast yields null for a non-HTTP response, which both callers treat as a
                // failure with LastReturnCode 1.
                httpResponse = responseTask.Result as HttpWebResponse;
            }
            else
            {
                httpResponse = request.GetResponse() as HttpWebResponse;
            }
            return httpResponse;
        }

        protected virtual void HandleWebException(WebException ex, string caller)
        {
            // Local buffer for callers that need only the state updates and not the body text.
            var responseAsJson = string.Empty;
            HandleWebException(ex, caller, ref responseAsJson);
        }

        protected virtual void HandleWebException(WebException ex, string caller, ref string responseAsJson)
        {
            responseAsJson = string.Empty;
            if (ex.Response != null)
            {
                var stream = ex.Response.GetResponseStream();
                if (stream != null)
                {
                    using (var reader =WorkStreamReader.CreateInstanceFromStream(stream))
                    {
                        responseAsJson = reader.ReadToEnd();
                    }
                }
                // The status comes from the error response even when its stream was null.
                LastReturnCode = (int)((HttpWebResponse)ex.Response).StatusCode;
                // For 429 the reset header is parsed; for example, "x-ratelimit-reset: 30" sets
                // XRateLimit to 30.
                if (LastReturnCode == 429)
                {
                    int rateLimitReset;
                    int.TryParse(((HttpWebResponse)ex.Response).GetResponseHeader("x-ratelimit-reset"), out rateLimitReset);
                    XRateLimit = rateLimitReset;
                    Log.Info(string.Format("x-xateLimit-reset:{0},LastReturnCode:{1}", XRateLimit, LastReturnCode));
                }
            }
            else
            {
                // With no response (for example a name-resolution or connection failure), the
                // exception message becomes the output and the code is 1.
                responseAsJson = ex.Message;
                LastReturnCode = 1;
            }
            // The logged detail is the caller name plus either the response body or, when there is
            // no response, the WebExceptionStatus.
            Log.PublishException(ExceptionType.Errors, ex, string.Format("{0}\n\n{1}", caller, (ex.Response != null ? responseAsJson : ex.Status.ToString())));
            LastException = ex;
        }
    }
}
