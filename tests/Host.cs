/*
 * Shared test fixture made of fixed host paths and a Reset that clears them along with the
 * registry keys the program reads. It also has helpers that register installed products, set
 * options, run the tool in process and read back what it leaves behind. UpdateServer gives each
 * test its own server folder, optionally served over HTTP, with an update.ini signed by a key pair
 * that KeyFolder creates once per test process. Tests call Reset before and after running, and
 * dispose their server to stop python and delete the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace weldaVo.Work.Tools.Tests
{
    /// <summary>
    /// The host as stubs/install.sh lays it out, reset for each test, and the update server a test
    /// makes.
    /// </summary>
    internal static class Host
    {
        public const string Data = "/usr/share/weldaVo/AgentServices";
        public const string Configs = Data + "/Configs";
        public const string Updates = Data + "/Updates";
        public const string UpdaterDownloads = Updates + "/weldaVoUpdater";
        /// <summary>
        /// RegisterMsi writes one ini file per product code here; InstallTests reads installed msi
        /// versions back from it.
        /// </summary>
        public const string MsiRegister = "/var/lib/msi-standin";
        /// <summary>
        /// Processes that the tool starts without waiting append to these two records; tests poll
        /// them with WaitForText or WaitForLines.
        /// </summary>
        public const string FinalizerRecord = "/weldaVo/AgentServices/weldaVoFinalizer.log";
        public const string StayExecRecord = "/weldaVo/AgentServices/weldaVoStayExec.log";
        public const string AutoUpdateKey = @"Software\weldaVo\AgentServices\AutoUpdate";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string WorkDesktop = "weldaVo Work Desktop for Windows x64";

        /// <summary>
        /// Holds "caption: text" for every message box the tool asks for, because the static
        /// constructor replaces WorkMessageBox.Show.
        /// </summary>
        public static List<string> MessageBoxes { get; } = new List<string>();

        static Host()
        {
            // Program Files is "" under mono: the program runs from / (README).
            Environment.CurrentDirectory = "/";
            // The replacement records the box and returns OK, so no window appears and the run
            // goes on as if the user confirmed.
            WorkMessageBox.Show = (text, caption, buttons, icon) => { MessageBoxes.Add(caption + ": " + text); return DialogResult.OK; };
        }

        public static void Reset()
        {
            MessageBoxes.Clear();
            // Only files are deleted here, so these folders still exist for the writes that tests
            // make next.
            foreach (var folder in new[] { Configs, Updates, UpdaterDownloads, MsiRegister })
                foreach (var file in Directory.GetFiles(folder))
                    File.Delete(file);
            // Subfolders of Updates, such as the {upgrade code}-{bitness} unzip folders, are
            // removed, while weldaVoUpdater is kept and was emptied above.
            foreach (var folder in Directory.GetDirectories(Updates).Where(d => !d.EndsWith("weldaVoUpdater")))
                Directory.Delete(folder, true);
            // File.Delete does not throw when the file is absent, so this works even when a test
            // left no record.
            File.Delete(FinalizerRecord);
            File.Delete(StayExecRecord);
            // Removes installed product folders under /weldaVo but keeps AgentServices and
            // Installer.
            foreach (var folder in Directory.GetDirectories("/weldaVo").Where(d => d != "/weldaVo/AgentServices" && d != "/weldaVo/Installer"))
                Directory.Delete(folder, true);
            // With false as the second argument, DeleteSubKeyTree does not throw for a missing
            // key. These calls clear options, uninstall entries and the Word.Application key from
            // which the Office version is read.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\weldaVo", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\weldaVo", false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Registry.ClassesRoot.DeleteSubKeyTree("Word.Application", false);
        }

        /// <summary>Runs evdaRio as Program.Main does, past its single-instance mutex.</summary>
        public static int Run(params string[] args) => new WToolRunner().Execute(args);

        /// <summary>
        /// CreateSubKey opens the key if it exists, so repeated calls overwrite the value in place.
        /// </summary>
        public static void SetOption(string name, string value) =>
            Registry.LocalMachine.CreateSubKey(AutoUpdateKey).SetValue(name, value);

        /// <summary>
        /// A null uninstallString gets the default /weldaVo/{name}/uninstall.exe /quiet, while any
        /// other value, even "", is stored as it is.
        /// </summary>
        public static void RegisterSxs(string name, string version, string cleanupString = "", string uninstallString = null, string repairString = "")
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\" + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", version);
                key.SetValue("SxsInstalled", "1");
                key.SetValue("UninstallString", uninstallString ?? "\"/weldaVo/" + name + "/uninstall.exe\" /quiet");
                key.SetValue("CleanupString", cleanupString);
                key.SetValue("SxsRepairString", repairString);
            }
        }

        /// <summary>A product's properties as the msi stand-in's register and its stand-in .msi hold them.</summary>
        public static string MsiProperties(string productCode, string name, string version, string upgradeCode) =>
            $"[Product]\nProductCode={productCode}\nUpgradeCode={upgradeCode}\nInstalledProductName={name}\n" +
            $"VersionString={version}\nPublisher=weldaVo LLC\nInstallLocation=\n";

        public static void RegisterMsi(string name, string version, string upgradeCode)
        {
            // Every call makes a fresh upper-case product code, so registering twice adds a second
            // file rather than replacing the first.
            var productCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            File.WriteAllText(Path.Combine(MsiRegister, productCode + ".ini"), MsiProperties(productCode, name, version, upgradeCode));
        }

        /// <summary>
        /// Reads the updateinfo.json that the last run wrote into Configs and returns its channels
        /// part.
        /// </summary>
        public static LocalUpdateInfoChannels ReadUpdateInfo() =>
            WRestJsonConvert.FromJsonString<LocalUpdateInfo>(File.ReadAllText(Path.Combine(Configs, "updateinfo.json"))).UpdateChannels;

        /// <summary>What the log of this test process holds, from the text marker on.</summary>
        public static string LogSince(string marker)
        {
            // Joins every log in Data/Logs whose name starts with this process's name;
            // FileShare.ReadWrite lets them be read while the logger still holds them open.
            var text = string.Join("\n", Directory.GetFiles(Data + "/Logs", Process.GetCurrentProcess().ProcessName + "*.log")
                .Select(f => { using (var s = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return s.ReadToEnd(); }));
            // LastIndexOf picks the latest marker, so earlier runs in the same process are cut
            // off; a missing marker gives "".
            var at = text.LastIndexOf(marker);
            return at < 0 ? "" : text.Substring(at);
        }

        /// <summary>The text of a file that a process started without waiting writes, once it holds the given text.</summary>
        public static string WaitForText(string path, string text)
        {
            // Polls up to 100 times at 100 ms, about ten seconds in all, until the file exists and
            // contains the text.
            for (var i = 0; i < 100 && !(File.Exists(path) && File.ReadAllText(path).Contains(text)); i++)
                System.Threading.Thread.Sleep(100);
            // After a timeout, the file's current text (or "" if it never appeared) is returned,
            // so the caller's assertion shows what was there.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Empty lines, including the one after a trailing newline, are dropped.
        /// </summary>
        public static string[] WaitForLines(string path, string text) => WaitForText(path, text).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Uses the same checksum routine as the program, so checksums written into update.ini
        /// match what it computes.
        /// </summary>
        public static string Md5(string path) => SignatureHandler.GetChecksum(path);

        public static void Exec(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is drained before WaitForExit, so a full pipe cannot stall the
                // child while the test waits on it.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A failing openssl, chmod or sh call throws here instead of leaving a half-built
                // server.
                if (p.ExitCode != 0)
                    throw new InvalidOperationException($"{file} {args} exited with {p.ExitCode}");
            }
        }
    }

    /// <summary>
    /// An update server in a folder of its own: served as a folder (lfs) or by python3's
    /// http.server on 127.0.0.1. Its update.ini is signed with a key whose certificate it serves.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Lazy makes openssl create the self-signed certificate and unencrypted key (-nodes) only
        /// when the first server is built, and all later servers reuse them.
        /// </summary>
        private static readonly Lazy<string> KeyFolder = new Lazy<string>(() =>
        {
            var folder = Path.Combine(Path.GetTempPath(), "evdaRio-tests-key");
            Directory.CreateDirectory(folder);
            Host.Exec("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {folder}/key.pem -out {folder}/pubcert.crt -subj /CN=weldaVo -days 3650");
            return folder;
        });

        /// <summary>
        /// The python http.server process, null for an lfs server.
        /// </summary>
        private Process _http;

        /// <summary>
        /// A new GUID per server keeps the folders of separate servers apart.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "evdaRio-server-" + Guid.NewGuid().ToString("N"));
        public string Type { get; }
        /// <summary>The server as update.ini's [general] server= names it, also the products' base download url.</summary>
        public string Address { get; }
        public string Url { get; }

        public UpdateServer(string type = "lfs")
        {
            Directory.CreateDirectory(Folder);
            // Each server serves the certificate that matches the key used to sign its update.ini
            // in WriteIni.
            File.Copy(Path.Combine(KeyFolder.Value, "pubcert.crt"), Path.Combine(Folder, "pubcert.crt"));
            Type = type;
            Address = Url = Folder;
            if (type == "http")
            {
                // Binding port 0 makes the OS choose a free port, which is read and released so
                // that python can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                _http = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {Folder}") { UseShellExecute = false, RedirectStandardError = true });
                Address = $"127.0.0.1:{port}";
                Url = "http://" + Address;
                // Retries a connection up to 100 times, 100 ms apart, and leaves at the first
                // accepted one, so tests start only after the server listens.
                for (var i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
            }
        }

        /// <summary>A product file on the server; returns its MD5 checksum.</summary>
        public string Put(string fileName, string content)
        {
            // The returned checksum goes into the last field of the product's update.ini line.
            File.WriteAllText(Path.Combine(Folder, fileName), content);
            return Host.Md5(Path.Combine(Folder, fileName));
        }

        /// <summary>update.ini with the given channel sections, signed, also as the local Configs/update.ini.</summary>
        public string WriteIni(string channels, string defaultChannel = "stable", bool local = true)
        {
            // The [general] section names the server, its type and the default channel; the
            // channel sections follow unchanged.
            var ini = $"[general]\nserver={Address}\ntype={Type}\ndefault={defaultChannel}\n\n{channels}";
            File.WriteAllText(Path.Combine(Folder, "update.ini"), ini);
            // Writes the base64 SHA-256 signature of update.ini made with KeyFolder's key into
            // sign.txt, so every call re-signs the current text.
            Host.Exec("sh", $"-c \"openssl dgst -sha256 -sign {KeyFolder.Value}/key.pem {Folder}/update.ini | base64 > {Folder}/sign.txt\"");
            // When true, Configs starts with the same text as the server; false leaves the older
            // local copy, which lets a test check that a new server copy is accepted.
            if (local)
                File.WriteAllText(Path.Combine(Host.Configs, "update.ini"), ini);
            return ini;
        }

        /// <summary>
        /// The channel descriptions and prerequisites that the check reads come from this file.
        /// </summary>
        public void WriteUpdateInfo(string json) => File.WriteAllText(Path.Combine(Folder, "updateinfo.json"), json);

        public void Dispose()
        {
            // Stops python only if it is still running, then removes the served folder with
            // everything in it.
            if (_http != null && !_http.HasExited)
                _http.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
