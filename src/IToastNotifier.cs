/*
 * Declares a single Notify call that takes an EToastMessageId.
 */
namespace weldaVo.Work.Tools {
    public interface IToastNotifier {
        void Notify(EToastMessageId msgId);
    }
}
