/*
 * Runs install_update and check_for_update against an UpdateServer whose packages are copies of
 * the setup.exe beside the test assembly, or .msi files that hold MsiProperties text. Package
 * builds each product file, zipping it when needed, and returns its update.ini line. Products
 * reads back the one channel that updateinfo.json lists. The assertions read setup.log under
 * /weldaVo/{name} to see which arguments each setup run received, and read the finalizer and
 * stay-exec records and the recorded message boxes. Host.Reset runs before and after every test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace weldaVo.Work.Tools.Tests
{
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// Upgrade codes of the msi, isexe and exe products; they also name the {upgrade
        /// code}-{bitness} unzip folders.
        /// </summary>
        private const string UpgradeM = "{A0000000-0000-4000-8000-00000000000D}";
        private const string UpgradeI = "{A0000000-0000-4000-8000-00000000000C}";
        private const string UpgradeE = "{A0000000-0000-4000-8000-00000000000E}";
        /// <summary>
        /// Only one channel, so Products can use Single.
        /// </summary>
        private const string Channels = "{\"update_channels\":{\"channels\":[{\"id\":\"stable\",\"description\":\"Stable\",\"what_is_new\":\"\"}]}}";

        public InstallTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        /// <summary>
        /// The setup.exe copied into the test output folder, which serves as every exe-type
        /// package.
        /// </summary>
        private static string Setup => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.exe");

        /// <summary>
        /// A product package of the given installer type on the server, and its update.ini line:
        /// setup.exe under the product's name or a stand-in .msi, zipped for isexe (as setup.exe) or
        /// when asked.
        /// </summary>
        private static string Package(UpdateServer server, string name, string type, string version, string upgradeCode = "",
            string flags = "norollback", string bitness = "", string extra = "", bool zip = false, bool unattended = false)
        {
            var fileName = name + (type == "msi" ? ".msi" : ".exe");
            var path = Path.Combine(server.Folder, fileName);
            if (type == "msi")
                File.WriteAllText(path, Host.MsiProperties($"{{{Guid.NewGuid()}}}", name, version, upgradeCode));
            else
                File.Copy(Setup, path);
            // isexe packages are always zipped with their entry named setup.exe, while other types
            // zipped on request keep their own file name inside.
            if (zip || type == "isexe")
            {
                using (var archive = ZipFile.Open(Path.Combine(server.Folder, name + ".zip"), ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(path, type == "isexe" ? "setup.exe" : fileName);
                // Only the zip stays on the server, and the checksum below is the zip's.
                File.Delete(path);
                fileName = name + ".zip";
                path = Path.Combine(server.Folder, fileName);
            }
            // msi packages get /qn; the others pass TYPE, NAME, VERSION and UPGRADECODE plus
            // extra, which setup.exe receives as its arguments.
            var parameters = type == "msi" ? "/qn" : $"TYPE={type} NAME={name} VERSION={version} UPGRADECODE={upgradeCode}{extra}";
            return $"{name}={server.Url};{fileName};{version};{upgradeCode};;{flags};{type};{parameters};{bitness};{Host.Md5(path)}" +
                (unattended ? ";unattended\n" : "\n");
        }

        private static LocalUpdateInfoProduct[] Products() => Host.ReadUpdateInfo().Channels.Single().Products;

        [Fact]
        public void InstallUpdateInstallsAPackageOfEveryInstallerTypeThatTheNextCheckFinds()
        {
            using (var server = new UpdateServer())
            {
                server.WriteIni("[stable]\n" +
                    Package(server, "ProductW", "wixexe", "1.0.0.0") +
                    Package(server, "ProductM", "msi", "1.0.0.0", UpgradeM) +
                    Package(server, "ProductI", "isexe", "1.0.0.0", UpgradeI) +
                    Package(server, "ProductE", "exe", "1.0.0.0", UpgradeE) +
                    Package(server, "ProductS", "sxs", "1.0.0.0"));
                server.WriteUpdateInfo(Channels);

                // Nothing is registered beforehand, so each of the five installer types is
                // installed from scratch.
                Assert.Equal(0, Host.Run("install_update", "/role", "dev", "3"));

                Assert.All(Products(), p => Assert.True(p.Installed && p.Updated && p.UpdateToDate && p.InstalledVersion == "1.0.0.0", p.Id));
                // Each record line's second token is the iwa url; its last path segment before '?'
                // is kept, so "…/response/update_available?file=…" gives "update_available".
                Assert.Equal(new[] { "installing_update", "update_installed" },
                    Host.WaitForLines(Host.FinalizerRecord, "/update_installed?").Select(l => l.Split(' ')[1].Split('?')[0].Split('/').Last()));
                // The stay-exec record holds exactly one "started" line, so the tool started that
                // process once.
                Assert.Single(Host.WaitForLines(Host.StayExecRecord, "started"));
                Assert.Empty(Host.MessageBoxes);
                // the zipped isexe package was unpacked into {upgrade code}-{bitness} and removed
                Assert.True(File.Exists(Path.Combine(Host.Updates, UpgradeI + "-", "setup.exe")));
                Assert.False(File.Exists(Path.Combine(Host.Updates, "ProductI.zip")));

                // Turning off automatic download makes the next run only check what was installed.
                Host.SetOption("Auto Download Update", "0");
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                Assert.All(Products(), p => Assert.True(p.Installed && p.UpdateToDate && p.InstalledVersion == "1.0.0.0", p.Id));
                // Installer types come back in update.ini's line order, with their names
                // capitalized.
                Assert.Equal(new[] { "Wixexe", "Msi", "Isexe", "Exe", "Sxs" }, Products().Select(p => p.InstalledInstallerType));
                // the check started the side-by-side product's cleanup tool
                Assert.EndsWith("\n/cleanup\n", Host.WaitForText("/weldaVo/ProductS/setup.log", "/cleanup"));
            }
        }

        [Fact]
        public void RollbackRunsBeforeTheInstallAndAFailedOneStopsItWithTheLocalizedFailureMessage()
        {
            using (var server = new UpdateServer())
            {
                Host.RegisterMsi("ProductE", "1.5.0.0", UpgradeE);
                // ProductS's uninstaller fails
                Directory.CreateDirectory("/weldaVo/ProductS");
                File.Copy(Setup, "/weldaVo/ProductS/setup.exe");
                // The uninstall string passes EXITCODE=1603 to the copied setup.exe, and the
                // existing comment above states that this makes it fail.
                Host.RegisterSxs("ProductS", "1.5.0.0", uninstallString: "\"/weldaVo/ProductS/setup.exe\" /uninstall EXITCODE=1603");
                server.WriteIni("[stable]\n" +
                    Package(server, "ProductE", "exe", "1.0.0.0", UpgradeE, "rollback") +
                    Package(server, "ProductS", "sxs", "1.0.0.0", flags: "rollback"));
                server.WriteUpdateInfo(Channels);
                // The de-DE locale makes the failure message German.
                Host.SetOption("Locale", "de-DE");

                // The run still returns 0 even though one product failed.
                Assert.Equal(0, Host.Run("install_update", "/role", "dev"));

                var e = Products().Single(p => p.Id == "ProductE");
                Assert.True(e.Installed && e.Updated && e.InstalledVersion == "1.0.0.0");
                Assert.Equal("1.0.0.0", File.ReadAllText(Directory.GetFiles(Host.MsiRegister).Single()).Split('\n')[4].Split('=')[1]);
                var sxs = Products().Single(p => p.Id == "ProductS");
                Assert.False(sxs.Updated);
                // setup.log holds only the uninstall call, so the failed rollback stopped
                // ProductS's install.
                Assert.Equal(new[] { "/uninstall EXITCODE=1603" }, File.ReadAllLines("/weldaVo/ProductS/setup.log"));
                Assert.Equal("weldaVo Update: Schwerwiegender Fehler bei der Installation. Wenden Sie sich an den Systemadministrator.",
                    Host.MessageBoxes.Single());
            }
        }

        [Fact]
        public void AChecksumMismatchSkipsTheProductAndRemovesTheFile()
        {
            using (var server = new UpdateServer())
            {
                var bad = Package(server, "ProductE", "exe", "1.0.0.0", UpgradeE);
                // Cutting 33 characters removes the 32-character MD5 hex and the newline; zeros
                // are put in their place, so the checksum cannot match the file.
                server.WriteIni("[stable]\n" + bad.Substring(0, bad.Length - 33) + "00000000000000000000000000000000\n" +
                    Package(server, "ProductS", "sxs", "1.0.0.0"));
                server.WriteUpdateInfo(Channels);

                // the bootstrap that follows for the missing ProductE fails the same way
                Assert.Equal(-1, Host.Run("install_update", "/role", "dev"));

                // The downloaded file was deleted and nothing was installed for ProductE, while
                // ProductS went ahead.
                Assert.False(Products().Single(p => p.Id == "ProductE").Installed);
                Assert.False(File.Exists(Path.Combine(Host.Updates, "ProductE.exe")));
                Assert.False(Directory.Exists("/weldaVo/ProductE"));
                Assert.True(Products().Single(p => p.Id == "ProductS").Installed);
            }
        }

        [Fact]
        public void PrerequisitesAreInstalledOnlyWhenMissing()
        {
            using (var server = new UpdateServer())
            {
                // Prerequisite lines have fewer fields than product lines: url, file name,
                // installer type, parameters and checksum.
                string Prerequisite(string name)
                {
                    File.Copy(Setup, Path.Combine(server.Folder, name + ".exe"));
                    return $"{name}={server.Url};{name}.exe;exe;TYPE=exe NAME={name} VERSION=1.0.0.0;{Host.Md5(Path.Combine(server.Folder, name + ".exe"))}\n";
                }
                server.WriteIni("[prerequisites]\n" + Prerequisite("PreA") + Prerequisite("PreB") + "\n[stable]\n" +
                    Package(server, "ProductE", "exe", "1.0.0.0", UpgradeE) + Package(server, "ProductS", "sxs", "1.0.0.0"));
                // PreA applies to both products and PreB only to ProductS; each counts as
                // installed when the named HKLM value exists.
                server.WriteUpdateInfo("{\"update_channels\":{\"channels\":[{\"id\":\"stable\",\"description\":\"Stable\",\"what_is_new\":\"\"}],\"prerequisites\":[" +
                    "{\"id\":\"PreA\",\"apply_to\":[\"ProductE\",\"ProductS\"],\"installed_reg_key_name\":\"HKLM\\\\Software\\\\weldaVo\\\\PreA\",\"installed_reg_value_name\":\"Version\"}," +
                    "{\"id\":\"PreB\",\"apply_to\":[\"ProductS\"],\"installed_reg_key_name\":\"HKLM\\\\Software\\\\weldaVo\\\\PreB\",\"installed_reg_value_name\":\"Version\"}]}}");
                // PreB's Version value already exists, so PreB counts as installed.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\weldaVo\PreB").SetValue("Version", "0.9");

                Assert.Equal(0, Host.Run("install_update", "/role", "dev"));

                Assert.All(Products(), p => Assert.True(p.Installed, p.Id));
                // PreA ran exactly once, although it applies to two products.
                Assert.Single(File.ReadAllLines("/weldaVo/PreA/setup.log"));
                Assert.False(Directory.Exists("/weldaVo/PreB"));
                // PreB was neither downloaded nor installed.
                Assert.False(File.Exists(Path.Combine(Host.Updates, "PreB.exe")));
            }
        }

        /// <summary>update.ini's line for an installed, up to date Work Desktop of 10.9 or later.</summary>
        private static string WorkDesktop(UpdateServer server)
        {
            // Registers Work Desktop at the same version that its update.ini line offers, so it is
            // up to date.
            Host.RegisterSxs(Host.WorkDesktop, "109.2.0.0");
            return $"{Host.WorkDesktop}={server.Url};wdw.exe;109.2.0.0;;;norollback;sxs;;;00\n";
        }

        [Fact]
        public void WithAutoDownloadOnACheckUpdatesUnattendedProductsAndDownloadsTheOthers()
        {
            using (var server = new UpdateServer())
            {
                Host.RegisterSxs("ProductS", "0.9.0.0");
                Host.RegisterMsi("ProductE", "0.9.0.0", UpgradeE);
                server.WriteIni("[stable]\n" + WorkDesktop(server) +
                    Package(server, "ProductS", "sxs", "1.0.0.0", unattended: true) + Package(server, "ProductE", "exe", "1.0.0.0", UpgradeE));
                server.WriteUpdateInfo(Channels);

                // Auto Download Update is left unset here, unlike the check-only tests.
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev", "3"));

                var s = Products().Single(p => p.Id == "ProductS");
                // ProductS, marked unattended, was installed by the check itself.
                Assert.True(s.Updated && s.InstalledVersion == "1.0.0.0");
                var e = Products().Single(p => p.Id == "ProductE");
                Assert.False(e.Updated || e.UpdateToDate);
                // ProductE was only downloaded into Updates; its install folder does not exist.
                Assert.True(File.Exists(Path.Combine(Host.Updates, "ProductE.exe")));
                Assert.False(Directory.Exists("/weldaVo/ProductE"));
                // The finalizer's latest notice reports the unattended install.
                Assert.Contains("/unattended_update_installed?", Host.WaitForLines(Host.FinalizerRecord, "/unattended_update_installed?").Last());
            }
        }

        [Fact]
        public void AFailedUnattendedSideBySideUpdateIsRepairedAtMostOnceIn12Hours()
        {
            using (var server = new UpdateServer())
            {
                Directory.CreateDirectory("/weldaVo/ProductS");
                File.Copy(Setup, "/weldaVo/ProductS/setup.exe");
                // The repair command passes EXITCODE=1 to setup.exe.
                Host.RegisterSxs("ProductS", "0.9.0.0", repairString: "\"/weldaVo/ProductS/setup.exe\" /repair EXITCODE=1");
                server.WriteIni("[stable]\n" + WorkDesktop(server) +
                    Package(server, "ProductS", "sxs", "1.0.0.0", extra: " EXITCODE=1603", unattended: true));
                server.WriteUpdateInfo(Channels);
                // The line setup.exe logs for the install, i.e. the parameters Package builds plus
                // extra.
                const string install = "TYPE=sxs NAME=ProductS VERSION=1.0.0.0 UPGRADECODE= EXITCODE=1603";
                // silent repair has a setting of its own, not the proxy credentials one
                Host.SetOption("UseDefaultCredentialsForAuthenticatedProxy", "0");

                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                // After the install fails, the first check runs the repair once.
                Assert.Equal(new[] { install, "/repair EXITCODE=1" }, File.ReadAllLines("/weldaVo/ProductS/setup.log"));

                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                // A second check right away tries the install again but does not repair again.
                Assert.Equal(new[] { install, "/repair EXITCODE=1", install }, File.ReadAllLines("/weldaVo/ProductS/setup.log"));
                Assert.False(Products().Single(p => p.Id == "ProductS").UpdateToDate);
            }
        }

        [Fact]
        public void ANewProductIsInstalledInTheBitnessOfOfficeFromItsUnzipFolder()
        {
            using (var server = new UpdateServer())
            {
                // without Word's CurVer there is no Office version
                Assert.Null(RegHandler.ClassesRoot.GetOfficeVersion());
                // CurVer points at Word.Application.16, and the 16.0 Outlook key below reports x64
                // bitness.
                Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"Word.Application\CurVer").SetValue("", "Word.Application.16");
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook").SetValue("Bitness", "x64");
                // Both products are zipped msi packages, one for x86 and one for x64.
                server.WriteIni("[stable]\n" +
                    Package(server, "Product_x86", "msi", "1.0.0.0", UpgradeI, bitness: "x86", zip: true) +
                    Package(server, "Product_x64", "msi", "1.0.0.0", UpgradeM, bitness: "x64", zip: true));
                server.WriteUpdateInfo(Channels);

                Assert.Equal(0, Host.Run("install_update", "/role", "dev"));

                Assert.True(Products().Single(p => p.Id == "Product_x64").Installed);
                Assert.False(Products().Single(p => p.Id == "Product_x86").Installed);
                // Only the x64 package was unzipped, into {UpgradeM}-x64, and installed.
                Assert.True(File.Exists(Path.Combine(Host.Updates, UpgradeM + "-x64", "Product_x64.msi")));
                Assert.False(Directory.Exists(Path.Combine(Host.Updates, UpgradeI + "-x86")));
            }
        }
    }
}
