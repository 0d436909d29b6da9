/*
 * Reports the installed products, environment and channel choice to the server's autoupdate
 * operation, but only when something has changed or a day has passed. Get builds a tracking-only
 * request. ShouldProceed compares it with the last successful request, cached as JSON in the
 * updater downloads folder. Only a call the server accepts refreshes that cache and the stored
 * phone-home time.
 */
using System;
using System.Diagnostics;

namespace weldaVo.Work.Tools
{
  public class WRestPhoneHome : WRestApiBase
  {
    private const string OPERATION = "api/autoupdate";
    private const string LAST_PHONE_HOME_FILENAME = "lastphonehome.json";
    /// <summary>
    /// 1440 minutes is 24 hours; after that the call is made even when nothing has changed.
    /// </summary>
    private const int LAST_PHONE_HOME_THRESHOLD_IN_MINUTES = 1440;

    /// <summary>
    /// Returns the HTTP status of the call, or 202 Accepted when it is skipped; throws on a null
    /// cfg.
    /// </summary>
    public int Get(IAutoUpdateConfigure cfg)
    {
      if (cfg == null)
      {
        throw new ArgumentNullException(nameof(cfg));
      }

      // BackendEnabled is also reported as true when control-center configs are not in use; the
      // channel set is sent only when the backend is enabled and is empty otherwise.
      AutoUpdateRequest req = AutoUpdateRequestBuilder
        .Builder
        .AddCustomerDomain()
        .AddUserRoleInstance()
        .AddEnvironment()
        .AddInstalledProducts(cfg.GetProductsInSelectedChannel())
        .AddBackendEnabled(cfg.BackendEnabled || !WEnvironment.CmdLineArgs.UseControlCenterConfigs)
        .AddSelectedChannel(cfg.GetSelectedChannel()?.Id)
        .AddChannelSet(cfg.BackendEnabled ? cfg.ChannelSet : String.Empty)
        .Request;
      req.TrackingOnly = true;

      if (!ShouldProceed(req))
      {
        Log.Info("skipped phone home operation, reason: no change detected since last call");
        return (int)System.Net.HttpStatusCode.Accepted; // 202
      }

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      Get<AutoUpdateResponse>(Operation, WRestJsonConvert.ToJsonString(req));

      stopWatch.Stop();
      if (IsReturnCodeOK(LastReturnCode))
      {
        Log.Info($"phone home operation succeeded, completed in {stopWatch.ElapsedMilliseconds} ms");
        // Cached only after success, so a failed call is tried again on the next run.
        PersistRequest(req);
      }
      else
      {
        Log.Error($"phone home operation failed, error code: {LastReturnCode}");
      }

      return LastReturnCode;
    }

    private void PersistRequest(AutoUpdateRequest aReq)
    {
      try
      {
        WorkFile.WriteAllText(GetCachedPhoneHomeFileName(), WRestJsonConvert.ToJsonString(aReq));
        WOptionsSettings.LastPhoneHomeTime = DateTime.UtcNow;

        Log.Info("cached phone home request for later comparison.");
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, "cache phone home request");
      }
    }

    private string GetCachedPhoneHomeFileName()
    {
      return System.IO.Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterDownloads), LAST_PHONE_HOME_FILENAME);
    }

    /// <summary>
    /// Checks in order: the time threshold, the cache file, then the scalar fields compared
    /// ignoring case, the products, the OS and the integrated applications. Any exception while
    /// reading or comparing is logged and the call is skipped.
    /// </summary>
    private bool ShouldProceed(AutoUpdateRequest aReq)
    {
      try
      {
        // passed time threshold since last phone home
        if ((DateTime.UtcNow - WOptionsSettings.LastPhoneHomeTime).TotalMinutes >= LAST_PHONE_HOME_THRESHOLD_IN_MINUTES)
        {
          Log.Debug("proceed with phone home call, reason: passed 24 hours time threshold");
          return true;
        }

        string lastPhoneHomeReqFileName = GetCachedPhoneHomeFileName();
        if (!WorkFile.Exists(lastPhoneHomeReqFileName))
        {
          Log.Debug("proceed with phone home call, reason: cached request file doe not exist");
          return true;
        }
        // An empty cache file deserializes to null and forces the call; text the serializer
        // rejects throws into the catch below.
        AutoUpdateRequest lastPhoneHomeReq = WRestJsonConvert.FromJsonString<AutoUpdateRequest>(WorkFile.ReadAllText(lastPhoneHomeReqFileName));
        if (lastPhoneHomeReq == null)
        {
          Log.Debug("proceed with phone home call, reason: cached request file is corrupted, ignored");
          return true;
        }

        // compare request to last one
        if (String.Compare(lastPhoneHomeReq.CustomerDomain, aReq.CustomerDomain, StringComparison.OrdinalIgnoreCase) != 0 ||
            String.Compare(lastPhoneHomeReq.UserRoleInstance, aReq.UserRoleInstance, StringComparison.OrdinalIgnoreCase) != 0 ||
            lastPhoneHomeReq.BackendEnabled != aReq.BackendEnabled ||
            String.Compare(lastPhoneHomeReq.SelectedChannel, aReq.SelectedChannel, StringComparison.OrdinalIgnoreCase) != 0 ||
            String.Compare(lastPhoneHomeReq.ChannelSet, aReq.ChannelSet, StringComparison.OrdinalIgnoreCase) != 0)
        {
          Log.Debug("proceed with phone home call, reason: request data changed");
          return true;
        }
        if (!AreProductsSame(lastPhoneHomeReq.InstalledProducts, aReq.InstalledProducts))
        {
          Log.Debug("proceed with phone home call, reason: request data changed - installed products");
          return true;
        }
        if (!IsProductSame(lastPhoneHomeReq.Environment?.OperatingSystem, aReq.Environment?.OperatingSystem))
        {
          Log.Debug("proceed with phone home call, reason: request data changed - operating system");
          return true;
        }
        if (!AreProductsSame(lastPhoneHomeReq.Environment?.IntegratedApplications, aReq.Environment?.IntegratedApplications))
        {
          Log.Debug("proceed with phone home call, reason: request data changed - integrated applications");
          return true;
        }
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, "ShouldProceed");
      }

      return false;
    }

    /// <summary>
    /// Order does not matter: the lengths must be equal and each product of prods1 must be found in
    /// prods2. Duplicates are not counted, so [A, A] and [A, B] compare as the same.
    /// </summary>
    private bool AreProductsSame(AutoUpdateProduct[] prods1, AutoUpdateProduct[] prods2)
    {
      if (prods1 == null)
      {
        return prods2 == null;
      }

      if (prods2 == null)
      {
        return false;
      }

      if (prods1.Length != prods2.Length)
      {
        Log.Debug($"product count mismatch, {prods1.Length} vs {prods2.Length}");
        return false;
      }

      foreach (var prod1 in prods1)
      {
        bool found = false;
        foreach (var prod2 in prods2)
        {
          if (IsProductSame(prod1, prod2))
          {
            found = true;
            break;
          }
        }

        if (!found)
        {
          Log.Debug($"product '{prod1.Name}' not found");
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Two nulls match and one null does not; otherwise the names are compared ignoring case and
    /// VersionObject is compared by its Equals.
    /// </summary>
    private bool IsProductSame(AutoUpdateProduct prod1, AutoUpdateProduct prod2)
    {
      if (prod1 == null || prod2 == null)
      {
        return prod1 == prod2;
      }

      return prod1.Name.Equals(prod2.Name, StringComparison.OrdinalIgnoreCase) && prod1.VersionObject.Equals(prod2.VersionObject);
    }

    private string Operation { get; set; } = OPERATION;
  }
}
