/*
 * Defines enums for update server kinds, a work HTTP status, exception levels from None through
 * Fatal, and the installer exit codes counted as success.
 */
namespace weldaVo.Work.Tools {
	public enum EUpdateServerType {
		Unknown,
		Https,
		Http,
		Lfs,
	}

    public enum EWorkHttpStatusCode {
        None,
        Error,
    }

    public enum ExceptionType {
        None,
        Debug,
        Information,
        Warnings,
        Errors,
        Fatal,
    }

    /// <summary>
    /// Windows error codes that installers return.
    /// </summary>
    public enum WErrorConstants : uint {
        ERROR_SUCCESS = 0,
        ERROR_SUCCESS_REBOOT_REQUIRED = 3010,
    }
}
