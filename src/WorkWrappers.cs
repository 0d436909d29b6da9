/*
 * Wraps process, start-info, module, version, identity and directory APIs behind interfaces.
 * Creation and static operations are delegates, most of them settable, so callers reach the
 * framework only through whatever delegate is currently assigned. Each wrapper holds the framework
 * object and forwards members to it. Several members turn a missing inner object or an exception
 * into null, zero, false or an empty string instead of throwing. The Object properties hand back
 * the wrapped framework instance for uses the interfaces do not cover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;

namespace weldaVo.Work.Tools
{
    #region System.Diagnostics.Process
    [ExcludeFromCodeCoverage]
    public class WorkProcessStartInfo : IWorkProcessStartInfo
    {
        public ProcessStartInfo ProcessStartInfo { get; set; }

        /// <summary>
        /// Both factories can be reassigned. The defaults build a new ProcessStartInfo, one of them
        /// with a file name.
        /// </summary>
        public static Func<IWorkProcessStartInfo> CreateInstance { get; set; } = () =>  new WorkProcessStartInfo(new ProcessStartInfo());
        public static Func<string, IWorkProcessStartInfo> CreateInstanceWithFileName { get; set; } = (fileName) => new WorkProcessStartInfo(new ProcessStartInfo(fileName));

        public WorkProcessStartInfo(ProcessStartInfo psi)
        {
            ProcessStartInfo = psi;
        }

        public string Arguments
        {
            get => ProcessStartInfo.Arguments;
            set => ProcessStartInfo.Arguments = value;
        }

        public bool UseShellExecute
        {
            get => ProcessStartInfo.UseShellExecute;
            set => ProcessStartInfo.UseShellExecute = value;
        }

        public string FileName
        {
            get => ProcessStartInfo.FileName;
            set => ProcessStartInfo.FileName = value;
        }

        public string Verb
        {
            get => ProcessStartInfo.Verb;
            set => ProcessStartInfo.Verb = value;
        }
        public string[] Verbs
        {
            get => ProcessStartInfo.Verbs;
        }

        /// <summary>
        /// WorkProcess.StartWithStartInfo passes this instance to Process.Start.
        /// </summary>
        public ProcessStartInfo Object
        {
            get => ProcessStartInfo;
        }
        public ProcessWindowStyle WindowStyle
        {
            get => ProcessStartInfo.WindowStyle;
            set => ProcessStartInfo.WindowStyle = value;
        }
    }

    [ExcludeFromCodeCoverage]
    public class WorkFileVersionInfo : IWorkFileVersionInfo
    {
        /// <summary>
        /// A readonly field, unlike the settable factory properties of the other wrappers.
        /// </summary>
        public static readonly Func<FileVersionInfo, IWorkFileVersionInfo> CreateInstance = (info) => new WorkFileVersionInfo(info);
        private FileVersionInfo FileVersionInfo { get; set; }

        public WorkFileVersionInfo(FileVersionInfo info)
        {
            FileVersionInfo = info;
        }

        public string FileVersion => FileVersionInfo.FileVersion;
    }

    [ExcludeFromCodeCoverage]
    public class WorkProcessModule : IWorkProcessModule
    {
        public static readonly Func<ProcessModule, IWorkProcessModule> CreateInstance =
            (module) => new WorkProcessModule(module);
        
        private ProcessModule ProcessModule { get; set; }

        public WorkProcessModule(ProcessModule module)
        {
            ProcessModule = module;
        }

        public string FileName => ProcessModule.FileName;

        public IWorkFileVersionInfo FileVersionInfo
        {
            get
            {
                // Builds a new wrapper on every read and does not cache it.
                return WorkFileVersionInfo.CreateInstance(ProcessModule.FileVersionInfo);
            }

        }
    }

    [ExcludeFromCodeCoverage]
    public class WorkProcess : IWorkProcess
    {
        public static Func<Process, IWorkProcess> CreateInstance { get; set; } = (proc) =>
        {
            // A null Process maps to a null wrapper, so a null result from Process.Start passes
            // through the Start delegates as null.
            return (proc != null) ? new WorkProcess(proc) : null;
        };
        public static readonly Func<Process[], IWorkProcess[]> CreateInstances = (procs) =>
        {
            // Returns null, not an empty array, for null or empty input. Otherwise it adds one
            // entry per process through the currently assigned CreateInstance.
            if (procs == null || procs.Length == 0)
                return null;

            List<IWorkProcess> wProcs = new();
            foreach (var proc in procs)
            {
                wProcs.Add(CreateInstance(proc));
            }
            return wProcs.ToArray();
        };
        public static Func<IWorkProcess> GetCurrentProcess { get; set; } = () => CreateInstance(Process.GetCurrentProcess());
        public static Func<string, IWorkProcess> Start { get; set; } = (path) => CreateInstance(Process.Start(path));
        public static Func<IWorkProcessStartInfo, IWorkProcess> StartWithStartInfo { get; set; } = (startInfo) => CreateInstance(Process.Start(startInfo.Object));
        public static Func<string, IWorkProcess> StartWithFileName { get; set; } = (fileName) => CreateInstance(Process.Start(fileName));
        public static Func<string, string, IWorkProcess> StartWithArguments { get; set; } = (fileName, arguments) => CreateInstance(Process.Start(fileName, arguments));
        /// <summary>
        /// Unlike CreateInstances, this returns an empty array when no process matches.
        /// </summary>
        public static Func<string, IWorkProcess[]> GetProcessesByName { get; set; } = (processName) =>
        {
            List<IWorkProcess> wProcs = new();
            var procs = Process.GetProcessesByName(processName);
            if (procs != null)
            {
                foreach (var proc in procs)
                {
                    wProcs.Add(CreateInstance(proc));
                }
            }
            return wProcs.ToArray();
        };
        public static Func<int, IWorkProcess> GetProcessById { get; set; } = (processId) =>
        {
            IWorkProcess wProc = null;
            // Process.GetProcessById throws when no process has the ID. Every exception is
            // swallowed and null is returned.
            try
            {
                wProc = CreateInstance(Process.GetProcessById(processId));
            }
            catch
            {
            }
            return wProc;
        };

        private Process Process { get; set; }
        public Process Object { get { return Process; } }
        public IWorkProcessModule MainModule
        {
            get
            {
                // Returns null when no Process is wrapped. Otherwise an exception from reading
                // MainModule reaches the caller.
                if (Process == null)
                    return null;

                return WorkProcessModule.CreateInstance(Process.MainModule);
            }
        }
        /// <summary>
        /// Returns 0 for a wrapper holding no Process.
        /// </summary>
        public int Id => Process == null ? 0 : Process.Id;
        
        public IntPtr MainWindowHandle
        {
            get
            {
                try
                {
                    // A missing Process and an exception both give IntPtr.Zero.
                    return (Process != null) ? Process.MainWindowHandle : IntPtr.Zero;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }

        public string MainWindowTitle
        {
            get
            {
                try
                {
                    // A missing Process gives null, but an exception gives an empty string.
                    return Process?.MainWindowTitle;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        public void Refresh() => Process?.Refresh();
        public string ProcessName
        {
            get
            {
                try
                {
                    return Process?.ProcessName;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        public bool HasExited
        {
            get
            {
                try
                {
                    // Returns false both when no Process is wrapped and when the state cannot be
                    // read, so a failed read looks like a running process.
                    return Process?.HasExited ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }
        public void Kill() => Process?.Kill();
        public IntPtr Handle
        {
            get
            {
                try
                {
                    // Without a Process the NullReferenceException is caught here, and IntPtr.Zero
                    // is returned.
                    return Process.Handle;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// These forwarding members, and ExitCode below, throw if no Process is wrapped or the
        /// framework call fails.
        /// </summary>
        public int SessionId => Process.SessionId;
        public void WaitForExit() => Process.WaitForExit();
        public bool WaitForExit(int milliseconds) => Process.WaitForExit(milliseconds);
        public int HandleCount => Process.HandleCount;
        public DateTime StartTime => Process.StartTime;
        public string TryGetProcessFileName()
        {
            try
            {
                // Returns null when there is no Process or main module, and an empty string when
                // reading it throws.
                return Process?.MainModule?.FileName;
            }
            catch
            {
                return string.Empty;
            }
        }
        public int ExitCode => Process.ExitCode;

        public WorkProcess(Process proc)
        {
            Process = proc;
        }
    }
    #endregion

    #region System.Security.Principal
    [ExcludeFromCodeCoverage]
    public class WorkSecurityIdentifier : IWorkSecurityIdentifier
    {
        private readonly SecurityIdentifier _securityIdentifier;

        public WorkSecurityIdentifier(SecurityIdentifier securityIdentifier)
        {
            _securityIdentifier = securityIdentifier;
        }

        public SecurityIdentifier Identifier => _securityIdentifier;

        public string Value
        {
            get
            {
                return _securityIdentifier?.Value;
            }
        }
    }

    [ExcludeFromCodeCoverage]
    public class WorkWindowsIdentity : IWorkWindowsIdentity, IDisposable
    {
        private WindowsIdentity _identity;
        private WorkSecurityIdentifier _userIdentifer;

        public WorkWindowsIdentity(WindowsIdentity windowsIdentity)
        {
            _identity = windowsIdentity;
        }

        /// <summary>
        /// Null-propagating, so this returns null after Dispose.
        /// </summary>
        public IdentityReferenceCollection Groups => _identity?.Groups;
        public IWorkSecurityIdentifier User
        {
            get
            {
                // The SID wrapper is created on first read and then cached, so it survives
                // Dispose. A null identity before any read yields null.
                if (_userIdentifer != null || _identity == null)
                    return _userIdentifer;

                _userIdentifer = new WorkSecurityIdentifier(_identity.User);

                return _userIdentifer;
            }
        }

        /// <summary>
        /// There is no null guard, so this needs an identity that has not been disposed.
        /// </summary>
        public bool IsSystem => _identity.IsSystem;

        /// <summary>
        /// Each call wraps a new current identity. The returned wrapper owns it and releases it in
        /// Dispose.
        /// </summary>
        public static Func<IWorkWindowsIdentity> GetCurrent { get; set; } = () => new WorkWindowsIdentity(WindowsIdentity.GetCurrent());

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_identity != null)
                    _identity.Dispose();

                // Nulling the field makes a second Dispose skip the release.
                _identity = null;
            }
        }
        #endregion
    }
    #endregion

    #region System.IO.Directory
    [ExcludeFromCodeCoverage]
    public static class WorkDirectory
    {
        /// <summary>
        /// Null or empty paths return false without touching the file system.
        /// </summary>
        public static Func<string, bool> Exists { get; set; } = (path) => string.IsNullOrEmpty(path) ? false : System.IO.Directory.Exists(path);
        public static Func<string, IWorkDirectoryInfo> CreateDirectory { get; set; } = (path) => new WorkDirectoryInfo(System.IO.Directory.CreateDirectory(path));
        public static Func<string, string, string[]> GetFiles { get; set; } = (path, searchPattern) => System.IO.Directory.GetFiles(path, searchPattern); 
        public static Action<string, bool> Delete { get; set; } = (path, recursive) => System.IO.Directory.Delete(path, recursive);
    }

    [ExcludeFromCodeCoverage]
    public class WorkDirectoryInfo : IWorkDirectoryInfo
    {
        /// <summary>
        /// Wraps a new DirectoryInfo for the path, and Object returns it.
        /// </summary>
        public static Func<string, IWorkDirectoryInfo> CreateInstance { get; set; } = (path) => new WorkDirectoryInfo(new System.IO.DirectoryInfo(path));
        private System.IO.DirectoryInfo DirectoryInfo { get; set; }

        public WorkDirectoryInfo(System.IO.DirectoryInfo di)
        {
            DirectoryInfo = di;
        }

        public System.IO.DirectoryInfo Object => DirectoryInfo;
    }
    #endregion
}
