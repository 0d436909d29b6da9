/*
 * Declares a boolean Delete and an int result-code query.
 */
namespace weldaVo.Work.Tools {
    public interface IRepairedWdwIni {
        bool Delete();
        int GetResultCodeWhenReady();
    }
}
