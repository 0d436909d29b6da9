/*
 * Routes file, stream, message-box, activation, threading, zip and process-launch calls through
 * settable static delegates and thin wrapper classes, so each operating-system call can be swapped
 * for a substitute. Log is a process-wide logger. Activate opens a per-day file in the Logs
 * folder, purges old logs and writes a start banner. After that, the static level methods add the
 * thread id and write through the shared instance under a lock, and Deactivate writes an end
 * banner and disposes it. If activation fails, Instance is null and every logging call does
 * nothing. StaticMethods wraps NativeMethods the same way, using custom delegate types for ref and
 * out parameters.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// Each member is a settable delegate whose default forwards to the matching System.IO.File
    /// call; assigning a new delegate changes the behaviour for every caller in the process.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkFile
    {
        /// <summary>
        /// Returns false for a null or empty path without touching the file system.
        /// </summary>
        public static Func<string, bool> Exists { get; set; } = filePath => { return !string.IsNullOrEmpty(filePath) && File.Exists(filePath); };
        /// <summary>
        /// Wraps the opened FileStream in an IWorkFileStream; the caller owns it and must dispose
        /// it to release the file handle.
        /// </summary>
        public static Func<string, FileMode, FileAccess, FileShare, IWorkFileStream> Open { get; set; } = (path, mode, access, share) => WorkFileStream.CreateInstance(File.Open(path, mode, access, share));
        public static Func<string, DateTime> GetLastWriteTime { get; set; } = path => File.GetLastWriteTime(path);
        public static Action<string> Delete { get; set; } = path => File.Delete(path);
        /// <summary>
        /// Swallows every exception, so a locked or missing file is silently left alone.
        /// </summary>
        public static Action<string> TryDelete { get; set; } = path =>
        {
            try
            {
                File.Delete(path);
            }
            catch { }
        };
        public static Action<string, string, bool> Copy { get; set; } = (sourceFileName, destFileName, overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
        public static Func<string, string> ReadAllText { get; set; } = path => File.ReadAllText(path);
        public static Action<string, string> WriteAllText { get; set; } = (path, contents) => File.WriteAllText(path, contents);
        public static Func<string, byte[]> ReadAllBytes { get; set; } = path => File.ReadAllBytes(path);
    }

    /// <summary>
    /// Wraps a FileStream behind IWorkFileStream; disposing the wrapper disposes the underlying
    /// stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WorkFileStream : IWorkFileStream
    {
        private FileStream FileStream { get; set; }

        public WorkFileStream(FileStream fs)
        {
            FileStream = fs;
        }

        /// <summary>
        /// Unlike the other factories, this one is readonly, so WorkFile.Open, CreateStream, Open
        /// and WorkFileInfo.OpenRead always wrap streams with this class.
        /// </summary>
        public static readonly Func<FileStream, IWorkFileStream> CreateInstance = fs => new WorkFileStream(fs);

        /// <summary>
        /// Uses the FileStream constructor directly, while Open goes through File.Open; both return
        /// a wrapper that owns the stream.
        /// </summary>
        public static Func<string, FileMode, FileAccess, FileShare, IWorkFileStream> CreateStream { get; set; } = (path, mode, access, share) => CreateInstance(new FileStream(path, mode, access, share));
        public static Func<string, FileMode, FileAccess, FileShare, IWorkFileStream> Open { get; set; } = (path, mode, access, share) => CreateInstance(File.Open(path, mode, access, share));

        /// <summary>
        /// Exposes the wrapped stream so other wrappers, such as WorkStreamWriter.CreateFromStream
        /// and WorkStream.CopyTo, can reach the real FileStream.
        /// </summary>
        public FileStream Object { get { return FileStream; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose works even when the wrapped stream is null, but Close, Write, Read and Length
        /// would throw in that case.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                FileStream?.Dispose();
            }
        }
        public void Close()
        {
            this.FileStream.Close();
        }

        public void Write(byte[] array, int offset, int count)
        {
            this.FileStream.Write(array, offset, count);
        }

        public long Length
        {
            get
            {
                return this.FileStream.Length;
            }
        }

        public int Read(byte[] array, int offset, int count)
        {
            return this.FileStream.Read(array, offset, count);
        }
    }

    /// <summary>
    /// Wraps any Stream; disposing this wrapper disposes the wrapped stream as well.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WorkStream : IWorkStream
    {
        private Stream Stream { get; set; }

        public WorkStream(Stream o)
        {
            Stream = o;
        }

        public static Func<Stream, IWorkStream> CreateInstance { get; set; } = o => new WorkStream(o);

        public Stream Object { get { return Stream; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stream?.Dispose();
            }
        }

        public void Close()
        {
            Stream.Close();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return Stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Copies from the current position to the end of this stream into the destination's
        /// underlying stream.
        /// </summary>
        public void CopyTo(IWorkStream destination)
        {
            Stream.CopyTo(destination.Object);
        }

        public void CopyTo(IWorkFileStream destination)
        {
            Stream.CopyTo(destination.Object);
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return Stream.Seek(offset, origin);
        }

    }

    [ExcludeFromCodeCoverage]
    public static class WorkMessageBox
    {
        /// <summary>
        /// Replaceable so code that shows dialogs can run with a substitute that returns a chosen
        /// DialogResult.
        /// </summary>
        public static Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Show { get; set; } = (text, caption, buttons, icon) => MessageBox.Show(text, caption, buttons, icon);
    }

    [ExcludeFromCodeCoverage]
    public class WorkStreamWriter : IWorkStreamWriter
    {
        /// <summary>
        /// Guards Dispose so the writer is disposed at most once.
        /// </summary>
        bool disposedValue = false;
        private StreamWriter StreamWriter { get; set; }

        public WorkStreamWriter(StreamWriter writer)
        {
            StreamWriter = writer;
        }

        public static Func<StreamWriter, IWorkStreamWriter> CreateInstance { get; set; } = writer => new WorkStreamWriter(writer);
        /// <summary>
        /// The StreamWriter takes over the file stream, so disposing the writer also closes the
        /// file.
        /// </summary>
        public static Func<IWorkFileStream, IWorkStreamWriter> CreateFromStream { get; set; } = stream => CreateInstance(new StreamWriter(stream.Object));

        public StreamWriter Object { get { return StreamWriter; } }

        public void WriteLine(string value)
        {
            StreamWriter.WriteLine(value);
        }

        public void Close()
        {
            StreamWriter.Close();
        }

        public bool AutoFlush
        {
            get { return StreamWriter.AutoFlush; }
            set { StreamWriter.AutoFlush = value; }
        }

        /// <summary>
        /// Returns a new wrapper on each read. Disposing that wrapper would dispose the writer's
        /// underlying stream, so callers such as Log.Init only use it for calls like Seek.
        /// </summary>
        public IWorkStream BaseStream 
        {
            get { return WorkStream.CreateInstance(StreamWriter.BaseStream); }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StreamWriter.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Wraps a StreamReader; disposing it disposes the reader and, through the reader, the stream
    /// it was built on.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WorkStreamReader : IWorkStreamReader
    {
        private StreamReader StreamReader { get; set; }

        public WorkStreamReader(StreamReader o)
        {
            StreamReader = o;
        }

        /// <summary>
        /// Builds a reader with StreamReader's default encoding detection over the given stream,
        /// which the reader then owns.
        /// </summary>
        public static Func<Stream, IWorkStreamReader> CreateInstanceFromStream { get; set; } = s => new WorkStreamReader(new StreamReader(s));

        public StreamReader Object { get { return StreamReader; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                StreamReader?.Dispose();
            }
        }

        public string ReadToEnd()
        {
            return StreamReader.ReadToEnd();
        }

        public void Close()
        {
            StreamReader.Close();
        }
    }

    /// <summary>
    /// Thin wrapper over FileInfo. Its values are cached by FileInfo, so Refresh is needed to see
    /// changes made after the first read.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class WorkFileInfo : IWorkFileInfo
    {
        private FileInfo FileInfo { get; set; }

        public WorkFileInfo(FileInfo fi)
        {
            FileInfo = fi;
        }

        /// <summary>
        /// The FileInfo constructor runs here, so an invalid path throws when the instance is
        /// created, not on first use.
        /// </summary>
        public static Func<string, IWorkFileInfo> CreateInstance { get; set; } = fileName => new WorkFileInfo(new FileInfo(fileName));

        public FileInfo Object { get { return FileInfo; } }
        public void Refresh()
        {
            FileInfo.Refresh();
        }

        public bool Exists
        {
            get
            {
                return FileInfo.Exists;
            }
        }

        public long Length
        {
            get { return FileInfo.Length; }
        }

        public string DirectoryName
        {
            get { return FileInfo.DirectoryName; }
        }

        public string FullName
        {
            get { return FileInfo.FullName; }
        }

        public IWorkFileStream OpenRead()
        {
            return WorkFileStream.CreateInstance(FileInfo.OpenRead());
        }
        public FileAttributes Attributes
        {
            get { return FileInfo.Attributes; }
        }

        public string Name
        {
            get { return FileInfo.Name; }
        }

        public string Extension
        {
            get { return FileInfo.Extension; }
        }

        public DateTime LastAccessTime
        {
            get
            {
                return FileInfo.LastAccessTime;
            }
            set
            {
                FileInfo.LastAccessTime = value;
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                return FileInfo.LastWriteTime;
            }
            set
            {
                FileInfo.LastWriteTime = value;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return FileInfo.CreationTime;
            }
            set
            {
                FileInfo.CreationTime = value;
            }
        }

        /// <summary>
        /// Returns a new WorkDirectoryInfo on each access.
        /// </summary>
        public IWorkDirectoryInfo Directory
        {
            get
            {
                return new WorkDirectoryInfo(FileInfo.Directory);
            }
        }

        public bool IsReadOnly 
        {
            get
            {
                return FileInfo.IsReadOnly;
            }
            set
            {
                FileInfo.IsReadOnly = value;
            }
        }

        public void Delete()
        {
            FileInfo.Delete();
        }

    }

    /// <summary>
    /// Represents a static wrapper class for activating type instances via the
    /// <see cref="System.Activator"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkActivator
    {
        /// <summary>Gets or sets an instance of <see cref="Func{T}"/> representing a delegate
        /// that wraps <see cref="System.Activator.CreateInstance(Type)"/>.
        /// </summary>
        public static Func<Type, object> CreateInstance { get; set; } = type => Activator.CreateInstance(type);

        /// <summary>Gets or sets an instance of <see cref="Func{T}"/> representing a delegate
        /// that wraps <see cref="System.Activator.CreateInstance(Type, object[])"/>.
        /// </summary>
        public static Func<Type, object[], object> CreateInstanceWithArgs { get; set; } = (type, args) => Activator.CreateInstance(type, args);
    }

    /// <summary>
    /// Represents a static wrapper class for performing thread operations via the
    /// <see cref="System.Threading.Thread"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkThread
    {
        /// <summary>Gets or sets an instance of <see cref="Action{T}"/> representing a delegate
        /// that wraps <see cref="System.Threading.Thread.Sleep(int)"/>.
        /// </summary>
        public static Action<int> Sleep { get; set; } = millisecondsTimeout => Thread.Sleep(millisecondsTimeout);
    }

    /// <summary>
    /// Represents a static wrapper class for performing zip operations via the
    /// <see cref="ZipFile"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkZipFile
    {
        /// <summary>Gets or sets an instance of <see cref="Action{T}"/> representing a delegate
        /// that wraps <see cref="System.IO.Compression.ZipFile.ExtractToDirectory(string, string)"/>.
        /// </summary>
        public static Action<string, string> ExtractToDirectory { get; set; } = (sourceArchiveFileName, destinationDirectoryName) =>
        {
            // ZipFile.ExtractToDirectory throws if a file it would write already exists in the
            // destination, so a second extraction into the same folder fails.
            ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
        };
    }

    /// <summary>
    /// Represents a static wrapper class for performing task operations via the
    /// <see cref="Task"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkTask
    {
        /// <summary>Gets or sets an instance of <see cref="Action{T}"/> representing a delegate
        /// that wraps <see cref="Task.Run(Action)"/>.
        /// </summary>
        public static Action<Action> Run_Async { get; set; } = async (Action f) => { await Task.Run(f); };
    }

    /// <summary>
    /// Represents a static wrapper class for performing debugger operations via the
    /// <see cref="System.Diagnostics.Debugger"/> class.
    /// </summary>
    public static class WorkDebugger
    {
        /// <summary>Gets or sets an instance of <see cref="Action"/> representing a delegate
        /// that wraps <see cref="Debugger.Launch()"/>.
        /// </summary>
        public static Action Launch { get; set; } = () => { Debugger.Launch(); };
    }

    /// <summary>
    /// Represents a static wrapper class for properties that wraps the <see cref="System.Environment"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkEnvironment
    {
        /// <summary>Gets or sets an instance of <see cref="Func{T}"/> representing a delegate
        /// that wraps <see cref="System.Environment.UserDomainName"/> property.
        /// </summary>
        public static Func<string> UserDomainName { get; set; } = () => Environment.UserDomainName;
    }

    /// <summary>
    /// Represents a static wrapper class for properties that wraps the
    /// <see cref="System.Net.NetworkInformation.IPGlobalProperties"/> class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class WorkIPGlobalProperties
    {
        /// <summary>Gets or sets an instance of <see cref="Func{T}"/> representing a delegate
        /// that wraps <see cref="System.Net.NetworkInformation.IPGlobalProperties.DomainName"/> property.
        /// </summary>
        public static Func<string> DomainName { get; set; } = () => IPGlobalProperties.GetIPGlobalProperties().DomainName;
    }

    /// <summary>
    /// Holds one shared instance in Instance, and every public static method goes through it.
    /// Activate must succeed before anything is written; after Deactivate, further writes go to a
    /// disposed writer and are swallowed by the catch blocks.
    /// </summary>
    public class Log : IDisposable
    {
        #region Fields
        /// <summary>
        /// Log files last written this many days ago or more are deleted by CleanupOldLogFiles.
        /// </summary>
        private const Int32 LOGFILE_PURGE_THRESHOLD = 30;   // 30 days
        bool disposedValue = false;
        /// <summary>
        /// Serializes writes from many threads so lines from different threads are not interleaved
        /// inside the shared writer.
        /// </summary>
        readonly object _lock = new object();
        #endregion

        #region Properties
        static Log Instance { get; set; }
        IWorkStreamWriter Logger { get; set; }
        /// <summary>
        /// Filled in by GetLogFileName during Init and read later by LogStart, so Init must run
        /// before LogStart.
        /// </summary>
        Int32 ProcessID { get; set; }
        String FileVersion { get; set; }
        #endregion

        #region Private methods
        /// <summary>
        /// Creates the Logs folder if needed and opens today's file with OpenOrCreate and
        /// FileShare.Read, so other processes can read it while it is being written.
        /// </summary>
        private void Init()
        {
            String folder = WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Logs);
            if (!WorkDirectory.Exists(folder))
            {
                WorkDirectory.CreateDirectory(folder);
            }
            Logger = WorkStreamWriter.CreateFromStream(WorkFile.Open(Path.Combine(folder, GetLogFileName()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read));
            // AutoFlush makes each line reach the file at once, so a crash loses no buffered
            // lines.
            Logger.AutoFlush = true;
            // Seeking to the end makes a second run on the same day append after the existing
            // content instead of overwriting it from the start.
            Logger.BaseStream.Seek(0, SeekOrigin.End);
        }
        #endregion

        #region Public properties
        public static bool IsDebugEnabled
        {
            get
            {
                return WOptionsSettings.DebugLogEnabled;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Runs the steps in this order: open the file, purge old logs, write the start banner. Any
        /// exception, for example when the current process cannot be obtained, sets Instance back
        /// to null, and the method returns false.
        /// </summary>
        public static bool Activate()
        {
            try
            {
                Instance = new Log();
                Instance.Init();
                Instance.CleanupOldLogFiles();
                Instance.LogStart();
            }
            catch
            {
                Instance = null;
            }
            return Instance != default(Log);
        }

        /// <summary>
        /// Writes the end banner, then disposes the writer. A null Instance makes this a no-op, and
        /// failures are ignored.
        /// </summary>
        public static void Deactivate()
        {
            try
            {
                Instance?.LogEnd();
                Instance?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Writes only when debug logging is enabled in the options. The entry names the calling
        /// method, found from the stack by GetCallerName.
        /// </summary>
        public static void Debug(String message)
        {
            try
            {
                if (IsDebugEnabled)
                {
                    Instance?.WriteLine(string.Format("[{0}] DEBUG > {1}() > {2}", Thread.CurrentThread.ManagedThreadId, GetCallerName(), message));
                }
            }
            catch { }
        }

        /// <summary>
        /// Works like Debug but depends on the verbose setting instead of the debug setting.
        /// </summary>
        public static void Verbose(String message)
        {
            try
            {
                if (WOptionsSettings.VerboseLogEnabled)
                {
                    Instance?.WriteLine(string.Format("[{0}] VERBOSE > {1}() > {2}", Thread.CurrentThread.ManagedThreadId, GetCallerName(), message));
                }
            }
            catch { }
        }

        /// <summary>
        /// Error, Info and Warn write without any setting check and without the caller name, only
        /// the thread id, the level and the message.
        /// </summary>
        public static void Error(String message)
        {
            try
            {
                Instance?.WriteLine(string.Format("[{0}] ERROR > {1}", Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        public static void Info(String message)
        {
            try
            {
                Instance?.WriteLine(string.Format("[{0}] INFO > {1}", Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        public static void Warn(String message)
        {
            try
            {
                Instance?.WriteLine(string.Format("[{0}] WARN > {1}", Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        /// <summary>
        /// Builds one multi-line entry: the thread id and level tag followed by the message on the
        /// first line, then the exception message, then the stack trace. It is written as one
        /// WriteLine, so the whole entry gets a single timestamp.
        /// </summary>
        public static void PublishException(ExceptionType exType, Exception ex, String message = "")
        {
            if (Instance == null)
                return;

            try
            {
                var sb = new StringBuilder();
                // The thread id, e.g. "[12]".
                sb.AppendFormat("[{0}]", Thread.CurrentThread.ManagedThreadId);
                switch (exType)
                {
                    case ExceptionType.Debug:
                        sb.Append(" DEBUG > ");
                        break;
                    case ExceptionType.Errors:
                        sb.Append(" ERROR > ");
                        break;
                    case ExceptionType.Fatal:
                        sb.Append(" FATAL > ");
                        break;
                    case ExceptionType.Information:
                        sb.Append(" INFO > ");
                        break;
                    case ExceptionType.Warnings:
                        sb.Append(" WARN > ");
                        break;
                    // Any ExceptionType value not listed above gets a plain " > " with no level
                    // name.
                    default:
                        sb.Append(" > ");
                        break;
                }
                sb.AppendLine(message);
                // A null ex throws here; the catch below swallows it, and nothing is written.
                sb.AppendLine(ex.Message);
                sb.Append(ex.StackTrace);
                Instance.WriteLine(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Builds a name of the form process.version.weldaVo.Work.yyyy-MM-dd.log from local time,
        /// so each process name, file version and day gets its own file. It also stores the process
        /// id and file version for LogStart.
        /// </summary>
        private String GetLogFileName()
        {
            StringBuilder sb = new StringBuilder();
            var currentProcess = WorkProcess.GetCurrentProcess();
            // This exception propagates to Activate, which treats it as a failed activation.
            if (currentProcess == null)
                throw new InvalidDataException("cannot get current process");
            ProcessID = currentProcess.Id;
            FileVersion = currentProcess.MainModule.FileVersionInfo.FileVersion;
            sb.AppendFormat("{0}.{1}", currentProcess.ProcessName, FileVersion);
            sb.Append(".weldaVo.Work.");
            DateTime d = DateTime.Now;
            sb.AppendFormat("{0:D4}-{1:D2}-{2:D2}", d.Year, d.Month, d.Day);
            sb.Append(".log");
            return sb.ToString();
        }

        /// <summary>
        /// Deletes old files from the Logs folder: only *.log files whose names start, ignoring
        /// case, with the current process name or with "weldaVoUpdateScript". Log files of other
        /// programs in the folder are kept.
        /// </summary>
        private void CleanupOldLogFiles()
        {
            try
            {
                String[] prefixes = new String[] 
                { 
                    WorkProcess.GetCurrentProcess().ProcessName,
                    "weldaVoUpdateScript"
                };

                // A file is kept by the filter when FirstOrDefault finds a matching prefix; with
                // no match it returns null, and the IsNullOrEmpty test drops the file.
                String [] files = WorkDirectory.GetFiles(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.Logs), "*.log")
                                                .Where(f => !string.IsNullOrEmpty(prefixes.FirstOrDefault(p => Path.GetFileName(f).StartsWith(p, StringComparison.OrdinalIgnoreCase))))
                                                .ToArray();
                DateTime sd = DateTime.Now;
                foreach (String f in files)
                {
                    // Compares whole elapsed time with the limit. A file last written 30.5 days
                    // ago gives 30.5 and is deleted, while one written 29.9 days ago is kept.
                    if ((sd - WorkFile.GetLastWriteTime(f)).TotalDays >= LOGFILE_PURGE_THRESHOLD)
                    {
                        // Failures on a single file, such as a file in use, are ignored so the
                        // remaining files are still checked.
                        try
                        {
                            WorkFile.Delete(f);
                        }
                        catch {}
                    }
                }

            }
            catch { }

        }

        private void LogStart()
        {
            WriteLine(string.Format("************************* [Start Log] [PID {0}] [{1}] *************************", ProcessID, this.FileVersion));
        }

        private void LogEnd()
        {
            WriteLine("************************* [End Log] *************************");
        }

        /// <summary>
        /// Sends the message to Trace listeners without taking the lock, then writes a timestamped
        /// line to the file inside the lock. Every entry in the file starts with local date and
        /// time down to milliseconds.
        /// </summary>
        private void WriteLine(String message)
        {
            Trace.WriteLine(message);
            lock (_lock)
            {
                Logger.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss,fff} {1}", DateTime.Now, message));
            }
        }

        /// <summary>
        /// Helper method parsing the caller name from StackFrame.
        /// </summary>
        /// <returns></returns>
        static String GetCallerName()
        {
            // Returned when the stack is too short or reading it throws.
            String queryResult = "Unknown caller";
            try
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame[] frames = stackTrace.GetFrames();
                // Frame 0 is this method and frame 1 is Debug or Verbose, so frame 2 is the method
                // that called the logger. With two frames or fewer, the default text is kept.
                if (stackTrace.FrameCount > 2)
                {
                    StackFrame frame = frames[2];
                    queryResult = frame.GetMethod().DeclaringType.Name + "." + frame.GetMethod().Name;
                }
            }
            catch
            {
            }
            return queryResult;
        }

        #endregion

        #region IDisposable interface
        /// <summary>
        /// Closes and then disposes the writer at most once, with errors ignored, which also
        /// releases the log file.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        Logger.Close();
                        Logger.Dispose();
                    }
                    catch { }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Each property is a settable delegate that forwards to the NativeMethods member of the same
    /// name, so the calls can be replaced by substitutes.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class StaticMethods
    {
        /// <summary>
        /// A custom delegate type is needed because Func&lt;&gt; cannot declare out or ref
        /// parameters. This one matches a call with two inputs, one out value and a result.
        /// </summary>
        internal delegate TResult Func_T1_T2_outT3<in T1, in T2, T3, out TResult>(T1 obj1, T2 obj2, out T3 obj3);
        internal static Func_T1_T2_outT3<IntPtr, UInt32, IntPtr, bool> OpenProcessToken { get; set; } = (IntPtr processHandle, UInt32 desiredAccess, out IntPtr tokenHandle) =>
        {
            return NativeMethods.OpenProcessToken(processHandle, desiredAccess, out tokenHandle);
        };

        /// <summary>
        /// Matches a signature with a ref third parameter and an out sixth parameter, in the shape
        /// DuplicateTokenEx needs.
        /// </summary>
        internal delegate TResult Func_T1_T2_refT3_T4_T5_outT6<in T1, in T2, T3, in T4, in T5, T6, out TResult>(T1 obj1, T2 obj2, ref T3 obj3, T4 obj4, T5 obj5, out T6 obj6);
        internal static Func_T1_T2_refT3_T4_T5_outT6<IntPtr, UInt32, NativeMethods.SecurityAttributes, int, int, IntPtr, bool> DuplicateTokenEx { get; set; } = (IntPtr hExistingToken, UInt32 dwDesiredAccess, ref NativeMethods.SecurityAttributes lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken) =>
        {
            return NativeMethods.DuplicateTokenEx(hExistingToken, dwDesiredAccess, ref lpTokenAttributes, impersonationLevel, tokenType, out phNewToken);
        };

        /// <summary>
        /// Matches the eleven-parameter shape of CreateProcessAsUser: three ref parameters and a
        /// final out parameter for the process information.
        /// </summary>
        internal delegate TResult Func_T1_T2_T3_refT4_refT5_T6_T7_T8_T9_refT10_outT11<in T1, in T2, in T3, T4, T5, in T6, in T7, in T8, in T9, T10, T11, out TResult>(T1 obj1, T2 obj2, T3 obj3, ref T4 obj4, ref T5 obj5, T6 obj6, T7 obj7, T8 obj8, T9 obj9, ref T10 obj10, out T11 obj11);
        internal static Func_T1_T2_T3_refT4_refT5_T6_T7_T8_T9_refT10_outT11<IntPtr, string, string, NativeMethods.SecurityAttributes, NativeMethods.SecurityAttributes, bool, uint, IntPtr, string, NativeMethods.Startupinfo, NativeMethods.ProcessInformation, bool> CreateProcessAsUser { get; set; } = (IntPtr hToken, string lpApplicationName, string lpCommandLine, ref NativeMethods.SecurityAttributes lpProcessAttributes, ref NativeMethods.SecurityAttributes lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref NativeMethods.Startupinfo lpStartupInfo, out NativeMethods.ProcessInformation lpProcessInformation) =>
        {
            return NativeMethods.CreateProcessAsUser(hToken, lpApplicationName, lpCommandLine, ref lpProcessAttributes, ref lpThreadAttributes, bInheritHandles, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
        };

        /// <summary>
        /// The out parameter comes first here, matching the argument order of
        /// CreateEnvironmentBlock.
        /// </summary>
        internal delegate TResult Func_outT1_T2_T3<T1, in T2, in T3, out TResult>(out T1 obj1, T2 obj2, T3 obj3);
        internal static Func_outT1_T2_T3<IntPtr, IntPtr, bool, bool> CreateEnvironmentBlock { get; set; } = (out IntPtr lpEnvironment, IntPtr hToken, bool bInherit) =>
        {
            return NativeMethods.CreateEnvironmentBlock(out lpEnvironment, hToken, bInherit);
        };

        /// <summary>
        /// Matches the nine-parameter shape of CreateProcessWithToken: a ref startup-info parameter
        /// followed by an out process-information parameter.
        /// </summary>
        internal delegate TResult Func_T1_T2_T3_T4_T5_T6_T7_refT8_outT9<in T1, in T2, in T3, in T4, in T5, in T6, in T7, T8, T9, out TResult>(T1 obj1, T2 obj2, T3 obj3, T4 obj4, T5 obj5, T6 obj6, T7 obj7, ref T8 obj8, out T9 obj9);
        internal static Func_T1_T2_T3_T4_T5_T6_T7_refT8_outT9<IntPtr, UInt32, string, string, uint, IntPtr, string, NativeMethods.Startupinfo, NativeMethods.ProcessInformation, bool> CreateProcessWithToken { get; set; } = (IntPtr hToken, UInt32 dwLogonFlags, string lpApplicationName, string lpCommandLine, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref NativeMethods.Startupinfo lpStartupInfo, out NativeMethods.ProcessInformation lpProcessInformation) =>
           {
               return NativeMethods.CreateProcessWithToken(hToken, dwLogonFlags, lpApplicationName, lpCommandLine, dwCreationFlags, lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
           };
    }
}
