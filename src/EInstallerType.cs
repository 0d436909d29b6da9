/*
 * Lists the kinds of installer package, with Unknown as the zero default.
 */
namespace weldaVo.Work.Tools {
    public enum EInstallerType {
        Unknown,
        Wixexe,
        Isexe,
        Msi,
        Exe,
        Sxs,
    }
}
