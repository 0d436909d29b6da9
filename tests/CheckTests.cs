/*
 * Runs the check_for_update command and the file downloader end to end against a local
 * UpdateServer, served either as a folder (lfs) or over HTTP. Each test lays out the server first:
 * a signed update.ini through WriteIni, product files through Put, and updateinfo.json through
 * WriteUpdateInfo. It then registers installed products, calls Host.Run, and inspects
 * updateinfo.json, files in Configs, WOptionsSettings and the records that started processes leave
 * behind. Host.Reset runs in both the constructor and Dispose, so registry keys, Configs files and
 * records from one test never reach the next.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace weldaVo.Work.Tools.Tests
{
    public class CheckTests : IDisposable
    {
        /// <summary>
        /// Upgrade code of Product B, used both for its msi registration in Installed and in its
        /// update.ini line, which ties the installed product to that entry.
        /// </summary>
        private const string UpgradeB = "{B0B0B0B0-0000-4000-8000-00000000000B}";
        /// <summary>
        /// The stable channel's what_is_new holds escaped quotes, a backslash and a newline, so the
        /// first test can check that they survive the trip into updateinfo.json. The beta channel
        /// carries a due date whose year is 0, which the first test expects to read back as no due
        /// date.
        /// </summary>
        private const string Channels = "{\"update_channels\":{\"channels\":[" +
            "{\"id\":\"stable\",\"description\":\"Stable\",\"what_is_new\":\"Fixes \\\"x\\\" in C:\\\\temp\\nnext\"}," +
            "{\"id\":\"beta\",\"description\":\"Beta\",\"what_is_new\":\"\",\"utc_update_due_date\":{\"year\":0,\"month\":1,\"day\":1}}],\"prerequisites\":[]}}";

        /// <summary>
        /// xUnit creates a new instance for every test, so this reset runs before each test, and
        /// Dispose runs another one after it.
        /// </summary>
        public CheckTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        /// <summary>Both products installed, so that no bootstrap follows the check.</summary>
        private static void Installed(string cleanupString = "")
        {
            Host.RegisterSxs("Product A", "1.0.0.0", cleanupString);
            Host.RegisterMsi("Product B", "2.0.0.0", UpgradeB);
        }

        private static string Products(UpdateServer server, string a, string b) =>
            $"[stable]\nProduct A={server.Url};ProductA.exe;1.2.0.0;;;norollback;sxs;;;{a}\n" +
            $"Product B={server.Url};ProductB.exe;2.0.0.0;{UpgradeB};;norollback;exe;/quiet;;{b}\n\n" +
            $"[beta]\nProduct A={server.Url};ProductA.exe;1.3.0.0;;;norollback;sxs;;;{a}\n";

        /// <summary>
        /// Runs once with the server as a plain folder and once behind python's http.server.
        /// </summary>
        [Theory]
        [InlineData("lfs")]
        [InlineData("http")]
        public void CheckForUpdateWritesUpdateInfoNotifiesCleansUpAndBacksUp(string type)
        {
            using (var server = new UpdateServer(type))
            {
                var cleanupRecord = Path.Combine(server.Folder, "cleanup.log");
                var cleanupTool = Path.Combine(server.Folder, "cleanup.sh");
                // This shell script writes its arguments to cleanup.log, so the record shows what
                // the check passed to Product A's cleanup tool.
                File.WriteAllText(cleanupTool, $"#!/bin/sh\necho \"$@\" > {cleanupRecord}\n");
                // The script must be executable before it can be started; Exec throws if chmod
                // fails.
                Host.Exec("chmod", "+x " + cleanupTool);
                // Registers the script as Product A's CleanupString, with /cleanup as its
                // argument.
                Installed($"\"{cleanupTool}\" /cleanup");
                // The exact update.ini text is kept so that it can be compared with
                // LastKnownGoodUpdate.ini after the check.
                var ini = server.WriteIni(Products(server, server.Put("ProductA.exe", "a"), server.Put("ProductB.exe", "b")));
                server.WriteUpdateInfo(Channels);
                Host.SetOption("Auto Download Update", "0");

                // The trailing "3" is the user session id, which reappears as "/usersessionid 3"
                // in the finalizer record.
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev", "3"));

                var info = Host.ReadUpdateInfo();
                Assert.Equal("stable", info.SelectedChannel);
                Assert.Equal("Fixes \"x\" in C:\\temp\nnext", info.Channels.Single(c => c.Id == "stable").WhatIsNew);
                // a due date in year 0 is no due date
                Assert.Null(info.Channels.Single(c => c.Id == "beta").UtcUpdateDueDateObject);
                var products = info.Channels.Single(c => c.Id == "stable").Products;
                var a = products.Single(p => p.Id == "Product A");
                Assert.True(a.Installed);
                Assert.False(a.UpdateToDate);
                Assert.Equal(new Version(1, 0, 0, 0), a.InstalledVersionObject);
                Assert.Equal(new Version(1, 2, 0, 0), a.RolloutVersionObject);
                Assert.Equal(EInstallerType.Sxs, a.InstalledInstallerTypeObject);
                var b = products.Single(p => p.Id == "Product B");
                Assert.True(b.Installed);
                Assert.True(b.UpdateToDate);
                Assert.Equal(EInstallerType.Exe, b.InstalledInstallerTypeObject);

                Assert.Equal(ini, File.ReadAllText(Path.Combine(Host.Configs, "LastKnownGoodUpdate.ini")));
                Assert.Equal(server.Address, WOptionsSettings.LastKnownGoodServerPath);
                Assert.Equal(type, WOptionsSettings.LastKnownGoodServerType);

                // The finalizer is started without waiting, so the test polls its record. The file
                // argument is the path of Configs/updateinfo.json, url-encoded with %2F for each
                // slash.
                Assert.Matches(@"^/iwa iwa://autoupdate/response/update_available\?file=%2Fusr%2Fshare%2FweldaVo%2FAgentServices%2FConfigs%2Fupdateinfo.json /usersessionid 3\n$",
                    Host.WaitForText(Host.FinalizerRecord, "/update_available?"));
                // The cleanup script was started with exactly "/cleanup".
                Assert.Equal("/cleanup\n", Host.WaitForText(cleanupRecord, "/cleanup"));
            }
        }

        [Fact]
        public void TheUserSelectedChannelIsUsedOnlyWhenUpdateIniHasIt()
        {
            using (var server = new UpdateServer())
            {
                server.WriteIni(Products(server, server.Put("ProductA.exe", "a"), server.Put("ProductB.exe", "b")));
                server.WriteUpdateInfo(Channels);
                Host.SetOption("Auto Download Update", "0");
                Installed();

                // The option is upper case while update.ini names the channel "beta", yet the
                // value is kept as it stands.
                Host.SetOption("Selected Update Channel", "BETA");
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                Assert.Equal("BETA", Host.ReadUpdateInfo().SelectedChannel);
                Assert.Equal("1.3.0.0", Host.ReadUpdateInfo().Channels.Single(c => c.Id == "beta").Products.Single().RolloutVersion);

                // A channel that update.ini lacks makes the check fall back to update.ini's
                // default channel, stable.
                Host.SetOption("Selected Update Channel", "gone");
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                Assert.Equal("stable", Host.ReadUpdateInfo().SelectedChannel);
                // The fallback is also written back to the stored setting.
                Assert.Equal("stable", WOptionsSettings.SelectedUpdateChannel);
            }
        }

        [Fact]
        public void AChangedServerUpdateIniIsTakenOnlyWithAValidSignature()
        {
            using (var server = new UpdateServer())
            {
                var products = Products(server, server.Put("ProductA.exe", "a"), server.Put("ProductB.exe", "b"));
                var local = server.WriteIni(products);
                server.WriteUpdateInfo(Channels);
                Host.SetOption("Auto Download Update", "0");
                Installed();

                // the server's update.ini changes, and sign.txt still signs the old one
                var changed = local.Replace("default=stable", "default=beta");
                // The new text differs only in its default line and is written without re-signing,
                // so sign.txt no longer matches it.
                File.WriteAllText(Path.Combine(server.Folder, "update.ini"), changed);
                // Verification fails, the command returns -1, and the local Configs copy keeps its
                // old text.
                Assert.Equal(-1, Host.Run("check_for_update", "/role", "dev"));
                Assert.Equal(local, File.ReadAllText(Path.Combine(Host.Configs, "update.ini")));
                // LogSince reads from the last "[Start Log]" marker, so only this run's log is
                // searched.
                Assert.Contains("signature of downloaded update.ini cannot be verified", Host.LogSince("[Start Log]"));

                // Re-signs the same text, whose default line now reads beta, on the server only;
                // local: false leaves Configs holding the old copy, so this run must download it.
                server.WriteIni(products, "beta", local: false);
                Assert.Equal(0, Host.Run("check_for_update", "/role", "dev"));
                // With a valid signature, the server copy replaces the local one and its default
                // channel is selected.
                Assert.Equal(changed, File.ReadAllText(Path.Combine(Host.Configs, "update.ini")));
                Assert.Equal("beta", Host.ReadUpdateInfo().SelectedChannel);
            }
        }

        [Theory]
        [InlineData("lfs")]
        [InlineData("http")]
        public void AnUnchangedFileIsNotDownloadedAgain(string type)
        {
            using (var server = new UpdateServer(type))
            {
                // The target sits in Updates, which Host.Reset empties, so the first download
                // starts from nothing.
                var local = Path.Combine(Host.Updates, "ProductA.exe");
                server.Put("ProductA.exe", "v1");
                AutoUpdateFileDownloader.CreateInstance().Download(server.Url, "ProductA.exe", local);
                Assert.Equal("v1", File.ReadAllText(local));

                // the file's server info kept beside it says it is up to date, whatever it holds now
                File.WriteAllText(local, "kept");
                // The server file is unchanged, so the downloader keeps the local file even though
                // its contents were altered.
                AutoUpdateFileDownloader.CreateInstance().Download(server.Url, "ProductA.exe", local);
                Assert.Equal("kept", File.ReadAllText(local));

                server.Put("ProductA.exe", "v2");
                // Moves the server file's write time a minute ahead, so it surely differs from
                // what the first download recorded and the next call downloads again.
                File.SetLastWriteTimeUtc(Path.Combine(server.Folder, "ProductA.exe"), DateTime.UtcNow.AddMinutes(1));
                AutoUpdateFileDownloader.CreateInstance().Download(server.Url, "ProductA.exe", local);
                Assert.Equal("v2", File.ReadAllText(local));
            }
        }
    }
}
