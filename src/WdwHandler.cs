/*
 * Provides helpers for one product family, recognized by an id prefix. They check whether it is
 * installed and whether the installed major version is below 109, shorten its description for
 * those older versions, and prepare or read a silent repair through RepairedWdwIni.
 */
using System;
using System.Dynamic;
using System.Resources;
    using System.Windows.Forms;
    using Microsoft.Win32;

namespace weldaVo.Work.Tools
{
  public static class WdwHandler
  {
    public static bool IsWorkDesktopForWindows(string prodId)
    {
      // The prefix match ignores case. A null or empty id gives false.
      return (!string.IsNullOrEmpty(prodId) && prodId.StartsWith("weldaVo Work Desktop for Windows", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsInstalledWorkDesktopForWindowsPriorTo109(LocalUpdateInfoProduct prod)
    {
      // Short-circuit evaluation means the version is read only for an installed product of this
      // family. For example, major 108 gives true and major 109 gives false.
      return (IsWorkDesktopForWindows(prod.Id) && prod.Installed && prod.InstalledVersionObject.Major < 109);
    }

    public static bool IsWorkDesktopForWindowsInstalled(LocalUpdateInfoProduct prod)
    {
      return (IsWorkDesktopForWindows(prod.Id) && prod.Installed);
    }

    public static bool PrepareSilentRepair(string repairToolFullPath)
    {
      // Preparing a repair means deleting the RepairedWdwIni state, and its bool result is passed
      // through unchanged.
      return RepairedWdwIni.CreateInstance(repairToolFullPath).Delete();
    }

    public static int GetSilentRepairResultCode(string repairToolFullPath)
    {
      return RepairedWdwIni.CreateInstance(repairToolFullPath).GetResultCodeWhenReady();
    }

    public static void FixProductDescriptionPriorTo109(LocalUpdateInfoProduct prod)
    {
      prod.Description = prod.Description.Replace("weldaVo Work Desktop for Windows", "weldaVo Work Desktop");
    }
  }
}
