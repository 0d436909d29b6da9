/*
 * Base for update-server calls that download a file or send a HEAD request and record the server's
 * file metadata. OnPreExecute clears the checksum, length and modified time before each request.
 * The response handler then fills them from the X-Checksum-Md5, Content-Length and Last-Modified
 * headers. Finally, OnPostExecute stores the return code and error state for callers.
 */
using System;
using System.Net;
using System.Text;

namespace weldaVo.Work.Tools
{
	public abstract class WUpdateServerApiBase : WApiBase
	{
		protected string Md5Checksum { get; set; }

		protected long ContentLength { get; set; }

		protected DateTime? LastModifiedTime { get; set; }

		/// <summary>
		/// A new snapshot is built on every access, so it reflects the values from the latest
		/// request.
		/// </summary>
		protected ServerFileInfo ServerFileInfo => new ServerFileInfo
		{
			Checksum = Md5Checksum,
			ContentLength = ContentLength,
			LastModifiedTimeObject = LastModifiedTime,
			LastModifiedTime = WRestJsonConvert.SerializeDateTime(LastModifiedTime)
		};

		protected int Download(string url, string localFilePath)
		{
			var request = CreateRequest<WHttpGetRequest>();

			request.DownloadComplete += (sender, e) => RetrieveFileInfo(e);

			OnPreExecute();

			request.Download(url, localFilePath);

			// Downloads pass an empty response text, so on failure LastRequestError is empty and
			// only the exception and return code describe the error.
			OnPostExecute(request, string.Empty);

			return request.LastReturnCode;
		}

		private void RetrieveFileInfo(HttpWebResponse e)
		{
			// Each header is read inside its own empty catch, so a failure on one still lets the
			// others be filled. A missing or non-numeric Content-Length keeps the -1 set by
			// OnPreExecute.
			try
			{
				Md5Checksum = e.Headers.Get("X-Checksum-Md5");
			}
			catch
			{
			}

			try
			{
				var contentLength = e.Headers.Get("Content-Length");
				if (long.TryParse(contentLength, out long v))
					ContentLength = v;
			}
			catch
			{
			}

			try
			{
				LastModifiedTime = WRestJsonConvert.DeserializeDateTime(e.Headers.Get("Last-Modified"));
			}
			catch
			{
			}

			Log.Verbose($"Content-Length: {ContentLength}, Last-Modified: {LastModifiedTime}, X-Checksum-Md5: {Md5Checksum}");
		}

		protected int GetFileInfo(string url)
		{
			var request = CreateRequest<WHttpHeadRequest>();

			request.ReceivedResponse += (sender, e) => RetrieveFileInfo(e);

			OnPreExecute();

			string responseAsJson = string.Empty;
			request.Execute(url, ref responseAsJson);

			OnPostExecute(request, responseAsJson);

			return request.LastReturnCode;
		}

		protected T CreateRequest<T>() where T : class
		{
			var instance = WorkActivator.CreateInstance(typeof(T)) as WHttpRequest;
			instance.OpId = CreateOpId();
			return instance as T;
		}

		private string CreateOpId()
		{
			var plain = Guid.NewGuid().ToString().TrimStart('{').TrimEnd('}').Replace("-", "").Substring(0, 14) + BitConverter.ToString(BitConverter.GetBytes(DateTime.Now.ToBinary()));
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)).Substring(0, 22);
		}

		protected virtual void OnPreExecute()
		{
			Md5Checksum = string.Empty;
			ContentLength = -1;
			LastModifiedTime = null;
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
	}
}
