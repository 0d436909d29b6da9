/*
 * Maps an installer type to the agent class that handles it, with separate mappings for normal,
 * unattended and compatible installs, plus single-class factories for prerequisites and
 * side-by-side cleanup. Create and CreateUnattended throw NotImplementedException for unmapped
 * types, while CreateCompatible returns null for them.
 */
using System;

namespace weldaVo.Work.Tools
{
  public static class AutoUpdateInstallerAgentFactory
  {
    public static IAutoUpdateInstallerAgent Create(EInstallerType e)
    {
      switch (e)
      {
        case EInstallerType.Wixexe:
          return new WixInstallerAgent();

        case EInstallerType.Isexe:
          return new InstallShieldMsiInstallerAgent();

        case EInstallerType.Msi:
          return new MsiInstallerAgent();

        case EInstallerType.Exe:
          return new ExecutableMsiInstallerAgent();

        case EInstallerType.Sxs:
          return new SxsInstallerAgent();
      }      
      throw new NotImplementedException(string.Format("not supported installer type '{0}'", e));
    }

    public static IAutoUpdatePrerequisiteInstallerAgent CreatePrerequisite()
    {
      return new PrerequisiteInstallerAgent();
    }

    /// <summary>
    /// Only Wixexe and Sxs have unattended agents. Sxs reuses the same agent class as the normal
    /// path.
    /// </summary>
    public static IAutoUpdateInstallerAgent CreateUnattended(EInstallerType e)
    {
      switch (e)
      {
        case EInstallerType.Wixexe:
          return new WixUnattendedInstallerAgent();

        case EInstallerType.Sxs:
          return new SxsInstallerAgent();
      }
      throw new NotImplementedException(string.Format("not supported unattended installer type '{0}'", e));
    }

    /// <summary>
    /// Wixexe and Sxs map to each other's agent, giving a caller a second installer kind to try.
    /// Any other type returns null, so callers must check the result.
    /// </summary>
    public static IAutoUpdateInstallerAgent CreateCompatible(EInstallerType e)
    {
      switch (e)
      {
        case EInstallerType.Wixexe:
          return new SxsInstallerAgent();

        case EInstallerType.Sxs:
          return new WixInstallerAgent();
      }
      return null;
    }

    /// <summary>
    /// The SxsInstallerAgent is handed out under its cleanup interface.
    /// </summary>
    public static IAutoUpdateSxsCleanup CreateCleanup()
    {
      return new SxsInstallerAgent();
    }
  }
}
