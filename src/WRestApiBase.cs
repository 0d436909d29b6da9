/*
 * Sends authenticated GET requests to the auto-update REST service and turns the JSON reply into a
 * typed object. Get<T> builds a request whose BeforeSend handler adds an encrypted expiry token
 * and writes the JSON body. On a quick 408 reply, it reads the server's time offset, recomputes
 * the token adjustment and sends once more. OnPostExecute then copies the return code, error text,
 * exception and response into the base-class state that callers read after each call.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace weldaVo.Work.Tools
{
	public abstract class WRestApiBase : WApiBase
	{
		/// <summary>
		/// This lifetime in milliseconds is added to the current UTC time in every token. It is
		/// also the limit under which a 408 reply is treated as a clock-sync error.
		/// </summary>
		private const long DEFAULT_EXPIRE_TIME = 30 * 1000; // 30 seconds

		public EUserRole UserRole { get; set; }

		protected WRestApiBase() : base()
		{
		}

		protected T Get<T>(string op, string bodyAsJson) where T : class
		{
			T result = null;

			var request = CreateRequest<WHttpGetRequest>();

			long clientAdjustedMilliseconds = 0;
			// The lambda captures the variable rather than its value, so the second Execute sends
			// a token built from the adjustment recomputed below.
			request.BeforeSend += (sender, e) => SetupGetRequest(e, bodyAsJson, clientAdjustedMilliseconds);

			string url = FormRequestUri(op);
			string responseAsJson = string.Empty;
			var sw = new System.Diagnostics.Stopwatch();
			sw.Start();
			request.Execute(url, ref responseAsJson);
			sw.Stop();

			if (request.LastException is WebException exception &&
				exception.Response is HttpWebResponse response &&
				(response.StatusCode == HttpStatusCode.RequestTimeout) &&
				(sw.ElapsedMilliseconds < DEFAULT_EXPIRE_TIME))
			{
				var timeSyncError = WRestJsonConvert.FromJsonString<AutoUpdateTimeSyncErrorResponse>(responseAsJson);
				if (timeSyncError != null)
				{
					// Example: Expired 5000 and a 400 ms round trip give 30000 + 5000 - 200 =
					// 34800, so the retried token expires about 64.8 seconds past the client's UTC
					// clock.
					clientAdjustedMilliseconds = DEFAULT_EXPIRE_TIME + timeSyncError.Expired - sw.ElapsedMilliseconds / 2;
					responseAsJson = string.Empty;
					request.Execute(url, ref responseAsJson);
				}
			}

			// Only the last attempt reaches here, so when a retry happened, the recorded state
			// reflects the retry.
			OnPostExecute(request, responseAsJson);

			if (IsReturnCodeOK(request.LastReturnCode))
			{
				try
				{
					result = WRestJsonConvert.FromJsonString<T>(responseAsJson);
				}
				catch (Exception e)
				{
					Log.PublishException(ExceptionType.Errors, e, e.Message);
					// A parse failure replaces the successful HTTP code with 1, so callers see the
					// call as failed.
					LastReturnCode = 1;
					LastRequestError = e.Message;
					LastRequestException = e;
				}
			}

			return result;
		}

		protected virtual string FormRequestUri(string op)
		{
			return $"{GetRestHostUrl() ?? ""}/{op}";
		}

		private string GetRestHostUrl()
		{
			switch (UserRole)
			{
				case EUserRole.Dev:
					return "http://localhost:7071";

				case EUserRole.Test:
					return WOptionsSettings.RouteToStagingEnabled ? "https://autoupdate-dev-staging.example" : "https://autoupdate-dev.example";

				case EUserRole.Internal:
					return WOptionsSettings.RouteToStagingEnabled ? "https://autoupdate-internal-staging.example" : "https://autoupdate-internal.example";

				default:
					return WOptionsSettings.RouteToStagingEnabled ? "https://autoupdate-staging.example" : "https://autoupdate.example";
			}
		}

		protected T CreateRequest<T>() where T : class
		{
			var instance = WorkActivator.CreateInstance(typeof(T)) as WHttpRequest;
			instance.OpId = CreateOpId();
			return instance as T;
		}

		private string CreateOpId()
		{
			// Base64 of 16 bytes fills exactly 22 characters, so the id encodes only the first 16
			// plain characters: the 14 GUID hex digits and the first hex pair of the time bytes.
			var plain = Guid.NewGuid().ToString().TrimStart('{').TrimEnd('}').Replace("-", "").Substring(0, 14) + BitConverter.ToString(BitConverter.GetBytes(DateTime.Now.ToBinary()));
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)).Substring(0, 22);
		}

		protected virtual void OnPostExecute(WHttpRequest request, string responseAsJson)
		{
			LastReturnCode = request.LastReturnCode;

			if (IsReturnCodeOK(LastReturnCode))
			{
				LastRequestError = string.Empty;
				LastRequestException = null;
			}
			else
			{
				LastRequestError = responseAsJson;
				LastRequestException = request.LastException;
				XRateLimit = request.XRateLimit;
			}

			LastResponse = responseAsJson;
		}

		private void SetupGetRequest(HttpWebRequest request, string bodyAsJson, long clientAdjustedMilliseconds)
		{
			request.Headers["x-autoupdate-token"] = CreateAutoUpdateToken(clientAdjustedMilliseconds);
			if (!string.IsNullOrEmpty(bodyAsJson))
			{
				Log.Debug("request body: " + bodyAsJson);

				// Reflection clears a non-public flag on the request's current method so that a
				// body is accepted on a GET. This has to happen before GetRequestStream is called.
				object method = request.GetType().GetProperty("CurrentMethod", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(request);
				method.GetType().GetField("ContentBodyNotAllowed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(method, false);

				using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
				{
					writer.Write(bodyAsJson);
				}
			}
		}

		private string CreateAutoUpdateToken(long clientAdjustedMilliseconds)
		{
			Log.Debug($"clientAdjustedMilliseconds: {clientAdjustedMilliseconds}");
			var dt = DateTime.UtcNow.AddMilliseconds(DEFAULT_EXPIRE_TIME + clientAdjustedMilliseconds);
			var plain = $"{dt.Year:0000}-{dt.Month:00}-{dt.Day:00}T{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}.{dt.Millisecond:000}Z";
			return AesEncryption.Encrypt(plain);
		}
	}
}
