/*
 * Starts an executable inside a given Windows session by borrowing the security token of a
 * reference process already running there: explorer for user permissions and winlogon for system
 * permissions. ExecuteInSession opens that token and duplicates it as a primary token. It launches
 * with CreateProcessWithToken when already running as that session's non-system user, or otherwise
 * with CreateProcessAsUser plus an environment block built from the token. It returns the new
 * process id, or 0 on any failure.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace weldaVo.Work.Tools
{
  public static class UserContextExecutor
  {
    private const string PROCESS_CREATED = "The process '{0}' was instantiated with the process ID {1}.";
    private const string CREATE_PROCESS_FAILED = "The process '{0}' could not be created because CreateProcessAsUser failed with an error code of {1}.";
    private const string DUPLICATE_TOKEN_FAILED = "The iwAgent process token could not be duplicated because DuplicateTokenEx failed with an error code of {0}.";
    private const string OPEN_TOKEN_FAILED = "The iwAgent process token could not be opened for duplication because OpenProcessToken failed with an error code of {0}.";
    private const string USER_PROCESS_NOT_FOUND = "A process with session ID {0} could not be found, so no instance of weldaVoFinalizer that runs in the same user context could be started.";
    /// <summary>
    /// A process found under one of these names in the target session supplies the token for the
    /// new process.
    /// </summary>
    private const string REFERENCE_PROCESS_NAME_USER = "explorer";
    private const string REFERENCE_PROCESS_NAME_SYSTEM = "winlogon";

    public static bool InUserContext(int userContextSessionId)
    {
      int sessionId = Process.GetCurrentProcess().SessionId;
      Log.Debug(string.Format("The desired user context session ID is {0} and the current process session ID is {1}.", userContextSessionId, sessionId));
      
      // The result is true only when the current process is both in the target session and not the
      // system account. ExecuteInSession uses it to choose between the two creation APIs.
      bool inUserContext = (userContextSessionId == sessionId);
      bool runningUnderSystemIdentity = RunningUnderSystemIdentity();
      Log.Debug(string.Format("The process is running under the system identity: {0}", runningUnderSystemIdentity));
      return inUserContext && !runningUnderSystemIdentity;
    }

    [ExcludeFromCodeCoverage]
    private static bool RunningUnderSystemIdentity()
    {
      var result = false;
      using (var identity = WindowsIdentity.GetCurrent())
      {
        result = identity.IsSystem;
      }
      return result;
    }

    public enum Permissions
    {
      User, System
    };

    public static int ExecuteInSession(int sessionId, string executableFullPath, string commandLineArguments, Permissions permissions)
    {
      // The path is quoted so spaces in it don't split the command line, and the arguments follow
      // verbatim after one space. For example, C:\A B\t.exe with "/id 1" gives "C:\A B\t.exe" /id
      // 1, with the path in quotes.
      var commandLine = @"""" + executableFullPath + @""" " + commandLineArguments;
      Log.Debug("commandLine: " + commandLine);

      var result = false;
      var processId = -1;
      // Process info for the user context client process (out)
      NativeMethods.ProcessInformation processInfo;
      Process referenceProcess;

      try
      {
        referenceProcess = GetReferenceProcess(sessionId, permissions);
      }
      catch (Exception x)
      {
        Log.PublishException(ExceptionType.Errors, x, "The session process could not be retrieved.");
        referenceProcess = null;
      }

      // A failed lookup and a session without a matching process both end here, returning 0.
      if (null == referenceProcess)
      {
        Log.Error(string.Format(USER_PROCESS_NOT_FOUND, sessionId));
        return 0;
      }

      Log.Debug(string.Format("The session process ID is {0}.", referenceProcess.Id));


      // session user process token handle (out)
      IntPtr handleToken;
      // Open the token of the session process (TOKEN_DUPLICATE).
      if (!StaticMethods.OpenProcessToken.Invoke(referenceProcess.Handle, 2u,
          out handleToken))
      {
        // The error code is read right after the failed call so that it belongs to that call.
        var win32ErrorCode = GetLastWin32Error();
        Log.Error(string.Format(OPEN_TOKEN_FAILED, win32ErrorCode));
        return 0;
      }

      // TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
      uint tokenAccessValue = 395u;
      // SecurityAttributes 
      var securityAttributes = new NativeMethods.SecurityAttributes();


      // Duplicate the process token. The new process token is a primary token
      // (SecurityImpersonation = 2, TokenPrimary = 1).
      IntPtr userTokenDup;
      if (!StaticMethods.DuplicateTokenEx.Invoke(handleToken, tokenAccessValue, ref securityAttributes, 2, 1, out userTokenDup))
      {
        var win32ErrorCode = GetLastWin32Error();
        NativeMethods.CloseHandle(handleToken);
        Log.Error(string.Format(DUPLICATE_TOKEN_FAILED, win32ErrorCode));
        return 0;
      }
      // Only the duplicate is needed from here, so the original token handle is closed. The
      // duplicate is closed after process creation.
      NativeMethods.CloseHandle(handleToken);

      // startup information
      NativeMethods.Startupinfo startupInfo = new NativeMethods.Startupinfo();
      // The API requires cb to hold the structure's size.
      startupInfo.cb = Marshal.SizeOf(startupInfo);
      // Targets the interactive window station and its default desktop.
      startupInfo.lpDesktop = @"winsta0\default";

      if (InUserContext(sessionId))
      {
        // LOGON_NETCREDENTIALS_ONLY = 2, CREATE_NEW_CONSOLE = 16
        result = StaticMethods.CreateProcessWithToken.Invoke(userTokenDup, 2u, null,
                  commandLine, 16u, IntPtr.Zero, null, ref startupInfo, out processInfo);
      }
      else
      {
        // CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE
        uint processFlags = 1072u;
        IntPtr environmentBlock;
        // A failed environment block is only logged, and process creation still goes ahead.
        if (!StaticMethods.CreateEnvironmentBlock.Invoke(out environmentBlock, userTokenDup, false))
        {
          Log.Warn("failed to create child process environment block");
        }
        result = StaticMethods.CreateProcessAsUser.Invoke(userTokenDup, null,
            commandLine, ref securityAttributes, ref securityAttributes, false, processFlags, environmentBlock, null, ref startupInfo, out processInfo);
        NativeMethods.DestroyEnvironmentBlock(environmentBlock);
      }

      if (result)
      {
        processId = processInfo.dwProcessId;
        Log.Info(string.Format(PROCESS_CREATED, commandLine, processId));
        // Both handles are closed at once because only the id leaves this method. Callers such as
        // ToastNotifier look the process up again by id.
        NativeMethods.CloseHandle(processInfo.hProcess);
        NativeMethods.CloseHandle(processInfo.hThread);
      }
      else
      {
        var win32ErrorCode = GetLastWin32Error();
        Log.Error(string.Format(CREATE_PROCESS_FAILED, commandLine, win32ErrorCode));
      }
      NativeMethods.CloseHandle(userTokenDup);
      // Failure returns 0, not the -1 initial value.
      if (result)
      {
        return processId;
      }
      else
      {
        return 0;
      }
    }

    private static Process GetReferenceProcess(int sessionId, Permissions permissions)
    {
      Process result = null;

      // The first process in the target session wins. When there are several, which one comes
      // first follows the order GetProcessesByName returns them in.
      var processes = Process.GetProcessesByName(GetReferenceProcessName(permissions));
      foreach (var process in processes)
      {
        if (process.SessionId == sessionId)
        {
          result = process;
          break;
        }
      }

      return result;
    }

    private static string GetReferenceProcessName(Permissions permissions)
    {
      // Defaults to explorer, so any value other than the two enum members is treated as User.
      string result = REFERENCE_PROCESS_NAME_USER;

      if (Permissions.System == permissions)
      {
        result = REFERENCE_PROCESS_NAME_SYSTEM;
      }
      else if (Permissions.User == permissions)
      {
        result = REFERENCE_PROCESS_NAME_USER;
      }

      return result;
    }

    internal static int GetLastWin32Error()
    {
            return Marshal.GetLastWin32Error();
    }
  }
}
