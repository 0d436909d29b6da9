/*
 * Runs a product installer and turns its exit code into an int result, leaving subclasses to
 * decide how the installer process is started and how uninstall, installed-product lookup and
 * prerequisite installs work. Install checks its arguments, calls the abstract
 * StartInstallerProcess, waits for the returned process to exit and logs the outcome.
 * GetLogFilePath gives subclasses a per-product log file path in the logs folder.
 */
using System;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;

namespace weldaVo.Work.Tools
{
  public abstract class AutoUpdateInstallerAgent : IAutoUpdateInstallerAgent
  {
    public virtual int Install(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd,
      string installPackageFilePath)
    {
      if (null == infoProd) throw new ArgumentNullException("infoProd");
      if (null == iniProd) throw new ArgumentNullException("iniProd");
      if (string.IsNullOrEmpty(installPackageFilePath)) throw new ArgumentNullException("installPackageFilePath");

      Log.Debug(string.Format("install product '{0}'", infoProd.Id));
      // This initial value is returned unchanged when StartInstallerProcess yields null. An
      // exception inside the try replaces it with -10002, so callers can tell these two cases
      // apart from installer exit codes.
      var result = -10000;
      try
      {
        var process = StartInstallerProcess(infoProd, iniProd, installPackageFilePath);
        if (null != process)
        {
          // The installer may already have finished by this point, so the wait is skipped then.
          // ExitCode is only read once the process has exited.
          if (!process.HasExited)
          {
            process.WaitForExit();
          }
          result = process.ExitCode;
          // Both plain success and success-with-reboot are logged as installed. The raw code is
          // still returned, so the caller can see the reboot case.
          if (((result == (int)WErrorConstants.ERROR_SUCCESS) ||
              result == (int)WErrorConstants.ERROR_SUCCESS_REBOOT_REQUIRED))
          {
            Log.Info(string.Format("successfully installed product '{0}'", infoProd.Id));
          }
          else
          {
            Log.Error(string.Format("failed to install product '{0}, error code: {1}", infoProd.Id, result));
          }
        }
      }
      catch (Exception x)
      {
        Log.PublishException(ExceptionType.Errors, x);
        result = -10002;
      }

      Log.Debug(string.Format("return: {0}", result));
      return result;
    }

    protected string GetLogFilePath(string productId)
    {
        // Every character that is invalid in a file name is escaped into one regex character
        // class, and each match in the name becomes a space. For example, id "a/b" gives
        // "msia/binstall.log", which becomes "msia binstall.log".
        var regexSearch = new string(Path.GetInvalidFileNameChars());
        var r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));

        var logFilePath = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Logs),
      r.Replace(string.Format("msi{0}install.log", productId), " "));

      return logFilePath;
    }

    public virtual int SilentRepair(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd)
    {
      // Throws unless a subclass overrides it.
      throw new NotImplementedException();
    }

    /// <summary>
    /// Install calls this once per install. Returning null makes Install skip waiting and return
    /// its -10000 default.
    /// </summary>
    protected abstract IWorkProcess StartInstallerProcess(LocalUpdateInfoProduct infoProd,
      LocalUpdateIniProduct iniProd, string installPackageFilePath);


    public abstract int Uninstall(LocalUpdateInfoProduct infoProd, LocalUpdateIniProduct iniProd, ref bool retryWithCompatibleInstaller);
    public abstract AutoUpdateProduct GetInstalledProduct(LocalUpdateIniProduct iniProd);
    public abstract IWorkProcess StartPrerequisteInstaller(RemoteUpdateInfoPrerequisite prerequisite, string installPackageFilePath);
    public abstract EInstallerType InstallerType { get; }
  }
}
