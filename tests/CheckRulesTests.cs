using System;
using System.IO;
using System.Linq;
using Xunit;

namespace weldaVo.Work.Tools.Tests
{
    public class CheckRulesTests : IDisposable
    {
        private const string Wdw = Host.WorkDesktop;

        public CheckRulesTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        [Fact]
        public void UpdateIniProductLinesAreValidatedOneByOne()
        {
            File.WriteAllText(Path.Combine(Host.Configs, "update.ini"),
                "[general]\nserver=/srv\ntype=lfs\ndefault=stable\n\n[stable]\n" +
                "Good=/srv;good.exe;1.0;;;norollback;sxs;;;00\n" +
                "--Old=/srv;old.exe;1.0;;;norollback;sxs;;;00\n" +
                "//Older=/srv;old.exe;1.0;;;norollback;sxs;;;00\n" +
                "NoSum=/srv;nosum.exe;1.0;;;norollback;sxs;;\n" +
                "Zip=/srv;zip.exe;1.0;;;norollback;zip;;;00\n" +
                "GOOD=/srv;again.exe;2.0;;;norollback;msi;;;00\n" +
                "Quiet=/srv;quiet.exe;1.0;;;rollback;wixexe;;;00;unattended\n" +
                "Side=/srv;side.exe;1.0;;;rollback;sxs;;x64;00;unattended\n");
            var ini = AutoUpdateIni.CreateInstance();
            Log.Activate();
            Assert.True(ini.Load());
            Log.Deactivate();

            var products = ini.GetProductsInChannel("stable");
            Assert.Equal(new[] { "Good", "Quiet", "Side" }, products.Select(p => p.ProductId));
            Assert.Equal("good.exe", products[0].ExecutableName);
            Assert.False(products[1].UnattendedInstall);
            Assert.True(products[2].UnattendedInstall && products[2].EnableRollback);
            Assert.Equal(EInstallerType.Sxs, products[2].InstallerTypeObject);
            Assert.Equal("x64", products[2].Bitness);

            var log = Host.LogSince("[Start Log]");
            Assert.Contains("ignored '--Old' in section 'stable', reason: commented out key/value pair", log);
            Assert.Contains("ignored '//Older' in section 'stable', reason: commented out key/value pair", log);
            Assert.Contains("ignored 'NoSum' in section 'stable', reason: missing checksum", log);
            Assert.Contains("ignored 'Zip' in section 'stable', reason: not supported installer type 'zip'", log);
            Assert.Contains("ignored 'GOOD' in section 'stable', reason: duplicated entry", log);
        }

        [Fact]
        public void LogFilesOlderThan30DaysArePurgedWhenTheLogStarts()
        {
            var oldLog = Path.Combine(Host.Data, "Logs", System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".0.weldaVo.Work.2020-01-01.log");
            Directory.CreateDirectory(Path.GetDirectoryName(oldLog));
            File.WriteAllText(oldLog, "");
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));

            Assert.True(Log.Activate());
            Log.Deactivate();

            Assert.False(File.Exists(oldLog));
        }

        /// <summary>A check agent over update.ini and updateinfo.json as a check left them in Configs.</summary>
        private class Agent : WCheckUpdateAgent
        {
            public Agent(string dueDate, params string[] products)
            {
                File.WriteAllText(Path.Combine(Host.Configs, "update.ini"),
                    "[general]\nserver=/srv\ntype=lfs\ndefault=stable\n\n[stable]\n" +
                    $"{Wdw}=/srv;wdw.exe;109.2.0.0;;;norollback;wixexe;;x64;00;unattended\n" +
                    "Product A=/srv;a.exe;1.2.0.0;;;norollback;sxs;;;00;unattended\n" +
                    "Product B=/srv;b.exe;2.0.0.0;;;norollback;exe;;;00\n" +
                    "Product x86=/srv;p86.exe;1.0.0.0;;;norollback;msi;;x86;00\n" +
                    "Product x64=/srv;p64.exe;1.0.0.0;;;norollback;msi;;x64;00\n");
                File.WriteAllText(Path.Combine(Host.Configs, "updateinfo.json"),
                    "{\"update_channels\":{\"selected_channel\":\"stable\",\"channels\":[{\"id\":\"stable\",\"description\":\"\",\"what_is_new\":\"\"," +
                    (dueDate == null ? "" : $"\"utc_update_due_date\":\"{dueDate}\",") +
                    $"\"products\":[{string.Join(",", products)}]}}]}}}}");
                WOptionsSettings.SelectedUpdateChannel = "stable";
                Assert.True(Reload());
            }
        }

        /// <summary>A product as updateinfo.json lists it; a null version is not installed.</summary>
        private static string Product(string id, string installedVersion = null, bool upToDate = true) =>
            $"{{\"id\":\"{id}\",\"description\":\"\",\"installed\":{(installedVersion != null).ToLowerString()}," +
            $"\"up_to_date\":{upToDate.ToLowerString()},\"installed_version\":\"{installedVersion}\"}}";

        private static readonly string Past = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        private static readonly string Future = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        [Fact]
        public void BootstrapIsForcedWhenAnUpdateIsOverdue()
        {
            string[] Installed(string wdwVersion, bool aUpToDate = false) => new[] { Product(Wdw, wdwVersion),
                Product("Product A", "1.0.0.0", aUpToDate), Product("Product B", "2.0.0.0"), Product("Product x86", "1.0.0.0"),
                Product("Product x64", "1.0.0.0") };

            Assert.True(new Agent(Past, Installed("109.2.0.0")).IsBootstrapNeeded());
            Assert.False(new Agent(Future, Installed("109.2.0.0")).IsBootstrapNeeded());
            Assert.False(new Agent(Past, Installed("109.2.0.0", aUpToDate: true)).IsBootstrapNeeded());
            // a Work Desktop older than 10.9 cancels forcing
            Assert.False(new Agent(Past, Installed("108.0.0.0")).IsBootstrapNeeded());
        }

        [Fact]
        public void BootstrapIsNeededForAMissingProductUnlessItsOtherBitnessIsInstalled()
        {
            var others = new[] { Product(Wdw, "109.2.0.0"), Product("Product A", "1.2.0.0"), Product("Product B", "2.0.0.0") };

            Assert.False(new Agent(null, others.Concat(new[] { Product("Product x86"), Product("Product x64", "1.0.0.0") }).ToArray()).IsBootstrapNeeded());
            Assert.True(new Agent(null, others.Concat(new[] { Product("Product x86"), Product("Product x64") }).ToArray()).IsBootstrapNeeded());
            Assert.True(new Agent(null, new[] { Product(Wdw, "109.2.0.0"), Product("Product A"), Product("Product B", "2.0.0.0"),
                Product("Product x86", "1.0.0.0"), Product("Product x64", "1.0.0.0") }).IsBootstrapNeeded());
            Assert.True(new Agent(null, Product(Wdw), Product("Product A"), Product("Product B"), Product("Product x86"), Product("Product x64")).IsBootstrapNeeded());
        }

        [Fact]
        public void UnattendedUpdateAndAutoDownloadFollowTheOptionAndTheProducts()
        {
            string[] Products(string wdwVersion, bool aUpToDate, bool bUpToDate) => new[] { Product(Wdw, wdwVersion),
                Product("Product A", "1.0.0.0", aUpToDate), Product("Product B", "1.0.0.0", bUpToDate),
                Product("Product x86", "1.0.0.0"), Product("Product x64") };

            var agent = new Agent(null, Products("109.2.0.0", false, true));
            Assert.True(agent.IsUnattendedUpdateNeeded());
            Assert.True(agent.IsAutoDownloadNeeded());
            // Product B is out of date but not unattended
            agent = new Agent(null, Products("109.2.0.0", true, false));
            Assert.False(agent.IsUnattendedUpdateNeeded());
            Assert.True(agent.IsAutoDownloadNeeded());
            // without a Work Desktop of 10.9 or later, nothing is updated unattended
            Assert.False(new Agent(null, Products("108.0.0.0", false, true)).IsUnattendedUpdateNeeded());
            Assert.False(new Agent(null, Products(null, false, true)).IsUnattendedUpdateNeeded());
            Assert.False(new Agent(null, Products("109.2.0.0", true, true)).IsAutoDownloadNeeded());

            Host.SetOption("Auto Download Update", "0");
            agent = new Agent(null, Products("109.2.0.0", false, true));
            Assert.False(agent.IsUnattendedUpdateNeeded());
            Assert.False(agent.IsAutoDownloadNeeded());
        }
    }
}
