/*
 * Decides whether each auto-update stage may go ahead. Downloading is always allowed. Running the
 * tool is refused when the machine is on battery with low charge, or when several user sessions
 * are detected. Phoning home requires the process to run under the system identity. Each refusal
 * is logged as a warning, and both private probes log their own exceptions and then report false,
 * so a failed probe never blocks the update.
 */
using System;
using System.Windows.Forms;

namespace weldaVo.Work.Tools
{
	public class AutoUpdateGateKeeper : IAutoUpdateGateKeeper
	{
		public static IAutoUpdateGateKeeper CreateInstance()
		{
			return new AutoUpdateGateKeeper();
		}

		public bool ShouldProceedToDownload()
		{
			return true;
		}

		public bool ShouldProceedToRunTool()
		{
			if (IsBatteryChargeStatusLow())
			{
				Log.Warn("auto-update is not supported when battery is not being charged and level is low or critically low");
				return false;
			}

			if (IsCitrixLikeEnvironment())
			{
				Log.Warn("auto-update is not supported with multiple user sessions, e.g. citrix");
				return false;
			}

			return true;
		}

		public bool ShouldProceedToPhoneHome()
		{
			if (!WDiagnostics.IsRunningUnderSystemIdentity())
			{
				Log.Warn("not running in local system account");
				return false;
			}

			return true;
		}

		private bool IsBatteryChargeStatusLow()
		{
			bool result = false;

			try
			{
				var ps = SystemInformation.PowerStatus;
				Log.Verbose($"PowerLineStatus: {ps.PowerLineStatus}, BatteryChargeStatus: {ps.BatteryChargeStatus}");
				// The comparison is exact equality on the flags value, so only a status of exactly
				// Low or exactly Critical counts, and only while the power line is offline.
				result = (ps.PowerLineStatus == PowerLineStatus.Offline) &&
					((ps.BatteryChargeStatus == BatteryChargeStatus.Low) || 
					 (ps.BatteryChargeStatus == BatteryChargeStatus.Critical));
			}
			catch (Exception e)
			{
				Log.PublishException(ExceptionType.Warnings, e);
			}

			return result;
		}

		private bool IsCitrixLikeEnvironment()
		{
			bool result = false;

			try
			{
				result =
					(WorkProcess.GetProcessesByName("winlogon").Length > 1)
					&&
					((WorkProcess.GetProcessesByName("weldaVoStayExec").Length > 1) ||
					 (WorkProcess.GetProcessesByName("iwAgent").Length > 1));
			}
			catch (Exception e)
			{
				Log.PublishException(ExceptionType.Warnings, e);
			}

			return result;
		}
	}
}
