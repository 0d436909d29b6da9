/*
 * Declares three yes-or-no checks: run the tool, download, and phone home.
 */
namespace weldaVo.Work.Tools {
    public interface IAutoUpdateGateKeeper {

		bool ShouldProceedToRunTool();

        bool ShouldProceedToDownload();

        bool ShouldProceedToPhoneHome();
    }
}
