/*
 * Downloads one file either over the web or by copying it from a file-system path, and skips the
 * transfer when the local copy already matches the source. Download picks the route by whether the
 * location is a well-formed absolute URI. Each route compares remote info with local info, deletes
 * a stale local file and fetches the new one. It then stores the source's size, time and checksum
 * as JSON under ADS_NAME on the local file, where GetLocalFileInfo finds it on later runs. While a
 * transfer runs, an optional monitor task raises InProgressTick every 30 seconds;
 * StartDownloadMonitor and StopDownloadMonitor bracket the transfer and share the two signal
 * properties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace weldaVo.Work.Tools
{
  public class AutoUpdateFileDownloader : WUpdateServerApiBase, IAutoUpdateFileDownloader
  {
    /// <summary>
    /// Settable, so the instance callers obtain through it can be replaced.
    /// </summary>
    public static Func<IAutoUpdateFileDownloader> CreateInstance { get; set; } = () => new AutoUpdateFileDownloader();
    private const string ADS_NAME = "ServerFileInfo";
    /// <summary>
    /// Milliseconds between InProgressTick events: 30000 ms is 30 s.
    /// </summary>
    private const int DEFAULT_TICK_INTERVAL = 30000;

    /// <summary>
    /// Set by StopDownloadMonitor to end the monitor loop; a new one is created for each download
    /// and the property is cleared afterwards.
    /// </summary>
    private AutoResetEvent StopSignal { get; set; }

    /// <summary>
    /// Set by the monitor task as it ends, so StopDownloadMonitor knows the signals are no longer
    /// in use.
    /// </summary>
    private AutoResetEvent ExitSignal { get; set; }

    /// <summary>
    /// Read both at the start and at the end of each Download; the monitor runs only while it is
    /// true.
    /// </summary>
    public bool InProgressTickEnabled { get; set; }

    public event EventHandler InProgressTick;

    /// <summary>
    /// Returns 0 when the file was fetched or was already current, and 1 when an exception escaped
    /// either route; the web route can also pass on the base transfer's own result. The monitor is
    /// stopped in finally, so ticks end even when the transfer fails.
    /// </summary>
    public int Download(string uri, string fileName, string localFilePath)
    {
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      int ret = 0;
      try
      {
        StartDownloadMonitor();

        // An absolute URL takes the web route; any other string is treated as a folder path and
        // combined with the file name.
        if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
        {
          ret = WebDownload(uri, fileName, localFilePath);
        }
        else
        {
          ret = NetworkDownload(uri, fileName, localFilePath);
        }
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
        ret = 1;
      }
      finally
      {
        StopDownloadMonitor();
      }

      stopWatch.Stop();
      Log.Debug($"result: {ret}, performance: {stopWatch.ElapsedMilliseconds} ms");

      return ret;
    }

    private void StopDownloadMonitor()
    {
      try
      {
        if (!InProgressTickEnabled)
        {
          return;
        }

        Log.Debug("stop download monitor");

        // Waits at most 10 seconds for the monitor thread to exit; the signals are disposed only
        // once it has, as a monitor still running uses them.
        StopSignal.Set();
        if (ExitSignal.WaitOne(10000))
        {
          try
          {
            StopSignal?.Dispose();
          }
          catch { }
          try
          {
            ExitSignal?.Dispose();
          }
          catch { }
        }

        // The properties are cleared even after a timed-out wait; the monitor task holds its own
        // captured references, so it can still see the stop signal.
        StopSignal = null;
        ExitSignal = null;
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
      }
    }

    private void StartDownloadMonitor()
    {
      try
      {
        if (!InProgressTickEnabled)
        {
          return;
        }

        // The locals are captured so the task keeps using this download's signals after the
        // properties are cleared or replaced.
        var stopSignal = StopSignal = new AutoResetEvent(false);
        var exitSignal = ExitSignal = new AutoResetEvent(false);

        WorkTask.Run_Async(() =>
        {
          try
          {
            Log.Debug("start download monitor");

            // WaitOne returns false on each 30 s timeout, which fires a tick, and true once
            // StopSignal is set, which ends the loop; a transfer shorter than 30 s raises no tick.
            while (!stopSignal.WaitOne(DEFAULT_TICK_INTERVAL))
            {
              Log.Debug("fire InProgressTick event");
              InProgressTick?.Invoke(this, EventArgs.Empty);
            }

            return;
          }
          catch (Exception ex)
          {
            Log.PublishException(ExceptionType.Errors, ex, "download monitor");
          }
          finally
          {
            // Set in finally so that StopDownloadMonitor's wait ends whether the loop stopped
            // normally or a handler threw.
            exitSignal.Set();
            Log.Debug("exit download monitor");
          }
        });
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
      }
    }

    /// <summary>
    /// Returns null when the web lookup fails or an exception is logged. Trailing slashes are
    /// trimmed from a web uri before one slash and the name are appended.
    /// </summary>
    public ServerFileInfo GetFileInfo(string uri, string fileName)
    {
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      ServerFileInfo info = null;
      try
      {
        if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
        {
          Log.Debug("get web file info");
          info = GetWebFileInfo(uri.TrimEnd('/') + "/" + fileName);
        }
        else
        {
          Log.Debug("get network file info");
          info = GetNetworkFileInfo(Path.Combine(uri, fileName));
        }
      }
      catch (Exception ex)
      {
        Log.PublishException(ExceptionType.Errors, ex, String.Empty);
      }

      stopWatch.Stop();
      Log.Debug($"result: {WRestJsonConvert.ToJsonString(info)}, performance: {stopWatch.ElapsedMilliseconds} ms");

      return info;
    }

    /// <summary>
    /// Returns 0 when the local file is current; otherwise it deletes the file, fetches through the
    /// base class's two-argument Download and returns that result. When the local file existed,
    /// GetWebFileInfo filled the base's ServerFileInfo before the fetch; otherwise that property
    /// holds whatever the base class last set.
    /// </summary>
    private int WebDownload(string uri, string fileName, string localFilePath)
    {
      if (WorkFile.Exists(localFilePath))
      {
        ServerFileInfo remoteInfo = GetWebFileInfo(uri.TrimEnd('/') + "/" + fileName);
        ServerFileInfo localInfo = GetLocalFileInfo(localFilePath);
        if (IsLocalFileUpToDate(remoteInfo, localInfo))
        {
          Log.Debug($"skip download, reason: local file is up to date - '{localFilePath}'");
          return 0;
        }

        WorkFile.Delete(localFilePath);
      }

      string fileUrl = uri.TrimEnd('/') + "/" + fileName;
      int ret = Download(fileUrl, localFilePath);
      // The info is kept whenever a file is present afterwards, whatever ret is.
      if (WorkFile.Exists(localFilePath))
      {
        PreserveServerFileInfo(localFilePath, ServerFileInfo);
      }

      return ret;
    }

    /// <summary>
    /// Prefers the JSON that PreserveServerFileInfo stored, so a downloaded file is compared with
    /// the server's own values. When that yields no object, it computes a checksum and reads the
    /// size and last write time from the file itself.
    /// </summary>
    private ServerFileInfo GetLocalFileInfo(string localFilePath)
    {
      ServerFileInfo info = WRestJsonConvert.FromJsonString<ServerFileInfo>(WAltDataStreamManager.ReadAlternateStream(localFilePath, ADS_NAME)?.ToString());
      if (info == null)
      {
        Log.Verbose("cannot read from ADS, fallback to file attributes");

        IWorkFileInfo iFileInfo = WorkFileInfo.CreateInstance(localFilePath);

        info = new ServerFileInfo
        {
          Checksum = SignatureHandler.GetChecksum(localFilePath),
          ContentLength = iFileInfo.Length,
          LastModifiedTimeObject = iFileInfo.LastWriteTime.ToUniversalTime(),
          LastModifiedTime = WRestJsonConvert.SerializeDateTime(iFileInfo.LastWriteTime)
        };
      }

      Log.Verbose($"(local) ContentLength: {info.ContentLength}, LastModifiedTime: {info.LastModifiedTime}, Checksum: {info.Checksum}");
      return info;
    }

    /// <summary>
    /// Three tiers. When both checksums are present, they alone decide, compared ignoring case.
    /// Otherwise the sizes must be equal and nonzero, and both times must be present and equal as
    /// serialized text. Network info carries an empty checksum, so network sources are always
    /// judged by size and time.
    /// </summary>
    private bool IsLocalFileUpToDate(ServerFileInfo remoteInfo, ServerFileInfo localInfo)
    {
      if (remoteInfo == null || localInfo == null)
      {
        return false;
      }

      // check content checksum first
      if (!String.IsNullOrEmpty(remoteInfo.Checksum) && !String.IsNullOrEmpty(localInfo.Checksum))
      {
        return remoteInfo.Checksum.Equals(localInfo.Checksum, StringComparison.OrdinalIgnoreCase);
      }

      // check (file size + last write time)
      if (remoteInfo.ContentLength == 0 || localInfo.ContentLength == 0 ||
        remoteInfo.ContentLength != localInfo.ContentLength)
      {
        return false;
      }

      if (!remoteInfo.LastModifiedTimeObject.HasValue || !localInfo.LastModifiedTimeObject.HasValue)
      {
        return false;
      }

      // Compared at the millisecond precision that the kept server info has: a file time read from
      // the file system carries 100 ns ticks, which the stored text drops.
      return remoteInfo.LastModifiedTime == localInfo.LastModifiedTime;
    }

    /// <summary>
    /// Copies with overwrite and returns 1 only when no file exists after the copy; the stored info
    /// is read from the source after the copy.
    /// </summary>
    private int NetworkDownload(string uri, string fileName, string localFilePath)
    {
      if (WorkFile.Exists(localFilePath))
      {
        string filePath = Path.Combine(uri, fileName);
        ServerFileInfo remoteInfo = GetNetworkFileInfo(filePath);
        ServerFileInfo localInfo = GetLocalFileInfo(localFilePath);
        if (IsLocalFileUpToDate(remoteInfo, localInfo))
        {
          Log.Debug($"skip download, reason: local file is up to date - '{localFilePath}'");
          return 0;
        }

        WorkFile.Delete(localFilePath);
      }

      string sourceFilePath = Path.Combine(uri, fileName);
      WorkFile.Copy(sourceFilePath, localFilePath, true);
      if (!WorkFile.Exists(localFilePath))
      {
        Log.Error($"failed to copy file '{sourceFilePath}'");
        return 1;
      }

      PreserveServerFileInfo(localFilePath, GetNetworkFileInfo(sourceFilePath));

      return 0;
    }

    /// <summary>
    /// A null info is written as an empty string, which GetLocalFileInfo reads back as null and so
    /// falls back to the file's own attributes.
    /// </summary>
    private void PreserveServerFileInfo(string localFilePath, ServerFileInfo serverFileInfo)
    {
      WAltDataStreamManager.WriteAlternateStream(localFilePath, ADS_NAME, WRestJsonConvert.ToJsonString(serverFileInfo));
    }

    /// <summary>
    /// Relies on base state: the one-argument GetFileInfo sets LastReturnCode and ServerFileInfo,
    /// which are read straight afterwards, so the two calls must stay together.
    /// </summary>
    private ServerFileInfo GetWebFileInfo(string fileUri)
    {
      GetFileInfo(fileUri);
      if (!IsReturnCodeOK(LastReturnCode))
      {
        return null;
      }

      return ServerFileInfo;
    }

    /// <summary>
    /// The checksum is left empty, so comparisons fall to size and time; the time is kept as a UTC
    /// value and as millisecond-precision text.
    /// </summary>
    private ServerFileInfo GetNetworkFileInfo(string filePath)
    {
      IWorkFileInfo fileInfo = WorkFileInfo.CreateInstance(filePath);

      return new ServerFileInfo
      {
        Checksum = String.Empty,
        ContentLength = fileInfo.Length,
        LastModifiedTimeObject = fileInfo.LastWriteTime.ToUniversalTime(),
        LastModifiedTime = WRestJsonConvert.SerializeDateTime(fileInfo.LastWriteTime)
      };
    }
  }
}
