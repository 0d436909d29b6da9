/*
 * Fetches the channel configuration for a trimmed channel set by sending a builder-made request
 * body to api/autoupdate through the base GET, and logs the elapsed time or the failure code. It
 * returns the response's Data, or null when the call or parsing failed. A blank channel set throws
 * ArgumentNullException.
 */
using System;
using System.Diagnostics;

namespace weldaVo.Work.Tools
{
	public class WRestChannelConfigure : WRestApiBase
	{
		private const string OPERATION = "api/autoupdate";

		private string Operation { get; set; } = OPERATION;

		public AutoUpdateResponseData Get(string channelSet)
		{
			if (string.IsNullOrWhiteSpace(channelSet))
				throw new ArgumentNullException(nameof(channelSet));

			var stopwatch = new Stopwatch();
			stopwatch.Start();

			var request = AutoUpdateRequestBuilder.Builder
				.AddCustomerDomain()
				.AddUserRoleInstance()
				.AddBackendEnabled(true)
				.AddChannelSet(channelSet.Trim())
				.Request;

			var result = Get<AutoUpdateResponse>(Operation, WRestJsonConvert.ToJsonString(request));

			stopwatch.Stop();
			if (IsReturnCodeOK(LastReturnCode))
				Log.Info($"{Operation} succeeded, completed in {stopwatch.ElapsedMilliseconds} ms");
			else
				Log.Error($"{Operation} failed, error code: {LastReturnCode}");

			Log.Debug($"channel count: {result?.Data?.Channels?.Length}");

			return result?.Data;
		}
	}
}
