/*
 * Reloads update state and, only when that succeeds, installs pending updates through the
 * inherited InstallUpdates.
 */
namespace weldaVo.Work.Tools
{
    public class WBootstrapUpdateAgent : WInstallUpdateAgent
    {
        public override bool Run()
        {
            return Reload() && InstallUpdates();
        }
    }
}
