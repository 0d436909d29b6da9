using System;
using System.IO;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// The repaired WDW ini file class.
    /// </summary>
    /// <seealso cref="weldaVo.Work.Tools.WIniFile" />
    /// <seealso cref="weldaVo.Work.Tools.IRepairedWdwIni" />
    public class RepairedWdwIni : WIniFile, IRepairedWdwIni
    {
        /// <summary>
        /// The WDW ini file name.
        /// </summary>
        private const string INI_FILE_NAME = "setup.log";

        /// <summary>
        /// The section name of response result.
        /// </summary>
        private const string SECTION_NAME_RESPONSE_RESULT = "ResponseResult";

        /// <summary>
        /// The section key of result code.
        /// </summary>
        private const string SECTION_KEY_RESULT_CODE = "ResultCode";

        /// <summary>
        /// Deletes an existing ini file.
        /// </summary>
        /// <returns>True if succeeded, otherwise false.</returns>
        public bool Delete()
        {
            bool succeeded = false;

            try
            {
                if (WorkFile.Exists(IniFilePath))
                {
                    Log.Debug($"delete existing ini file, path: {IniFilePath}");

                    WorkFile.Delete(IniFilePath);
                }

                // A file that is already absent counts as a successful delete.
                succeeded = true;
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, "delete setup.log");
            }

            return succeeded;
        }

        /// <summary>
        /// Gets the result code when it is ready.
        /// </summary>
        /// <returns>The execution result code.</returns>
        public int GetResultCodeWhenReady()
        {
            // Because the desired result code isn't available until the WDW process has finished
            // Wait until it has been generated or time for waiting has passed the max allowed time
            int resultCode = -10000;

            int timeoutSeconds = WOptionsSettings.MaxSilentRepairTimeInSeconds;

            DateTime waitStarted = DateTime.Now;

            while (!WorkFile.Exists(IniFilePath))
            {
                // The poll runs every 10 s and sleeps before the timeout test, so the wait can
                // exceed the limit by up to 10 s, and detection of the file can lag by as much.
                WorkThread.Sleep(10000);

                if ((DateTime.Now - waitStarted).TotalSeconds > timeoutSeconds)
                {
                    Log.Warn($"timed out, abort waiting for setup.log");

                    break;
                }
            }

            // The loop also ends on timeout, so the file is checked again here.
            if (!WorkFile.Exists(IniFilePath))
            {
                Log.Warn($"failed to get result code, reason: cannot access setup.log");

                return -10000;
            }

            // A fixed 5 s pause after the file appears gives its writer time to finish before the
            // value is read.
            WorkThread.Sleep(5000);

            // result code is in section 'ResponseResult' in key 'ResultCode'
            Log.Debug($"read key ResultCode from section ResponseResult in setup.log");

            // A missing or non-numeric ResultCode keeps -10000.
            if (int.TryParse(IniReadValue(SECTION_NAME_RESPONSE_RESULT, SECTION_KEY_RESULT_CODE), out int resultOfSilentRepair))
            {
                Log.Debug($"reteived {SECTION_KEY_RESULT_CODE} value: {resultOfSilentRepair}");

                resultCode = resultOfSilentRepair;
            }

            Log.Debug($"return: {resultCode}");

            return resultCode;
        }

        /// <summary>
        /// Gets the function of create instance.
        /// </summary>
        public static Func<string, IRepairedWdwIni> CreateInstance { get; set; } = (repairToolFullPath) =>
        {
            // setup.log is expected in the same folder as the repair tool.
            return new RepairedWdwIni()
            {
                IniFilePath = Path.Combine(Path.GetDirectoryName(repairToolFullPath), INI_FILE_NAME)
            };
        };
    }
}
