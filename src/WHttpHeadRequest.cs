/*
 * Sends an HTTP HEAD request and records the response status code as LastReturnCode. Any
 * ReceivedResponse subscribers get the response before it is disposed. A WebException goes to the
 * base class's handler. Other exceptions set LastReturnCode to 1, set LastException, and copy the
 * message into the responseAsJson reference. Execution time is logged for each call.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace weldaVo.Work.Tools
{
  public class WHttpHeadRequest : WHttpRequest
  {
    public event EventHandler<HttpWebResponse> ReceivedResponse;

    /// <summary>
    /// This method call the URI with an HEAD request to check whether the server now is not down.
    /// </summary>
    public void Execute(String requestUriString, ref String responseAsJson)
    {
      Log.Debug(string.Format("request: {0}{1}", requestUriString,
        string.IsNullOrEmpty(OpId) ? "" : ", op-id: " + OpId));

      // Ensure that we will be reporting the correct value if the service return not return any code.
      LastReturnCode = 0;

      var watch = new Stopwatch();
      watch.Start();
      try
      {
        var request = CreateHttpWebRequest(requestUriString);
        // A null request is turned into an exception so that it takes the generic path below and
        // ends with return code 1.
        if (null == request)
        {
          throw new InvalidOperationException("CreateHttpWebRequest failed");
        }
        GetHttpWebResponse(request, ref responseAsJson);
      }
      catch (WebException x)
      {
        var location = string.Format("{0}::{1}", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name);
        this.HandleWebException(x, location, ref responseAsJson);
      }
      catch (Exception x)
      {
        Log.PublishException(ExceptionType.Errors, x, string.Format("{0}::{1}", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name));
        responseAsJson = x.Message;
        LastReturnCode = 1;
        LastException = x;
      }
      watch.Stop();
      Log.Debug(string.Format("request execution time: {0} ms", watch.ElapsedMilliseconds));
    }

    protected override HttpWebRequest CreateHttpWebRequest(string requestUriString)
    {
      var request = (HttpWebRequest)WebRequest.Create(requestUriString);
      request.Method = "HEAD";
      request.ContentType = "application/json; charset=utf8";

      this.ApplyCommonRequestSettings(request);

      return request;
    }

    protected override void GetHttpWebResponse(HttpWebRequest request, ref string responseAsJson)
    {
      // A HEAD response has no body, so on success responseAsJson stays empty and only the status
      // is kept.
      responseAsJson = string.Empty;

      using (var httpResponse = GetWebResponse(request, false))
      {
        if (null == httpResponse)
        {
          LastReturnCode = 1;
          Log.Error("Failed to get response, GetWebResponse() returned null");
          return;
        }

        // The response is disposed when the using block ends, so subscribers must read what they
        // need during the call.
        ReceivedResponse?.Invoke(this, httpResponse);

        // For example, 200 OK is stored as 200.
        LastReturnCode = (int)httpResponse.StatusCode;
      }
    }
  }
}
