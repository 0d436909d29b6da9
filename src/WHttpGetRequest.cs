/*
 * Sends HTTP GET requests on top of WHttpRequest, either reading the response into a string or
 * saving it to a local file. Both paths reset LastReturnCode and build the request through the
 * CreateHttpWebRequest override that sets the GET method. They pass a WebException to
 * HandleWebException, log any other exception with LastReturnCode 1, and log the elapsed time.
 * BeforeSend fires only from Execute, just before sending, and DownloadComplete fires from the
 * OnDownloadComplete override.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace weldaVo.Work.Tools
{
    public class WHttpGetRequest : WHttpRequest
    {
        #region events
        /// <summary>
        /// Handlers receive the created request before GetHttpWebResponse runs, so they can still
        /// change it.
        /// </summary>
        public event EventHandler<HttpWebRequest> BeforeSend;
        public event EventHandler<HttpWebResponse> DownloadComplete;
        #endregion

        #region Public methods
        public virtual void Execute(string requestUriString, ref string responseAsJson)
        {
            Log.Debug($"get request: {requestUriString}{(string.IsNullOrEmpty(OpId) ? "" : ", op-id: " + OpId)}");

            // Reset before each call so that an earlier failure does not carry over.
            LastReturnCode = 0;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                HttpWebRequest request = CreateHttpWebRequest(requestUriString);
                if (request == null)
                {
                    throw new InvalidOperationException("CreateHttpWebRequest failed");
                }

                BeforeSend?.Invoke(this, request); // WebRequest events

                // handle successful and fault response
                GetHttpWebResponse(request, ref responseAsJson);
            }
            catch (WebException ex)
            {
                HandleWebException(ex, MethodBase.GetCurrentMethod().DeclaringType + "::" + MethodBase.GetCurrentMethod().Name, ref responseAsJson);
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex, MethodBase.GetCurrentMethod().DeclaringType + "::" + MethodBase.GetCurrentMethod().Name);
                // For non-web failures the exception message replaces the response, so callers
                // must check LastReturnCode to tell an error text from a body.
                responseAsJson = ex.Message;
                LastReturnCode = 1;
                LastException = ex;
            }

            // Timing is logged on success and failure alike, since both catches fall through to
            // here.
            sw.Stop();
            Log.Debug($"request execution time: { sw.ElapsedMilliseconds} ms");
        }

        // public
        public virtual void Download(string requestUriString, string localFilePath)
        {
            Log.Debug($"download request: {requestUriString}{(string.IsNullOrEmpty(OpId) ? "" : ", op-id: " + OpId)}");

            LastReturnCode = 0;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                HttpWebRequest request = CreateHttpWebRequest(requestUriString);
                if (request == null)
                {
                    throw new InvalidOperationException("CreateHttpWebRequest failed");
                }

                // handle successful and fault response
                HttpDownload(request, localFilePath);
            }
            catch (WebException ex)
            {
                HandleWebException(ex, MethodBase.GetCurrentMethod().DeclaringType + "::" + MethodBase.GetCurrentMethod().Name);
            }
            catch (Exception ex)
            {
                Log.PublishException(ExceptionType.Errors, ex, MethodBase.GetCurrentMethod().DeclaringType + "::" + MethodBase.GetCurrentMethod().Name);
                // Download keeps no error text; only LastReturnCode and LastException show the
                // failure.
                LastReturnCode = 1;
                LastException = ex;
            }

            sw.Stop();
            Log.Debug($"request execution time: { sw.ElapsedMilliseconds} ms");
        }
        #endregion

        #region Overrides
        // WHttpRequest
        protected override void OnDownloadComplete(HttpWebResponse response)
        {
            DownloadComplete?.Invoke(this, response);
        }

        /// <summary>
        /// The base builds the request with the common settings, and this override only sets the
        /// GET method. Both Execute and Download check its result for null.
        /// </summary>
        protected override HttpWebRequest CreateHttpWebRequest(string requestUriString)
        {
            // common CmdLineArgs.ReleaseStream, CmdLineArgs.InstallerClass and base.OnGetWebResponse()
            HttpWebRequest request = base.CreateHttpWebRequest(requestUriString);

            // initialize method specific fields
            request.Method = "GET";

            return request;
        }

        #endregion
    }
}
