/*
 * Tests the self_update mode: each test serves files from an UpdateServer, runs Host.Run with
 * "/role dev", then checks the exit code and what landed in Host.UpdaterDownloads. Host is reset
 * in both the constructor and Dispose, so each test starts and ends clean.
 */
using System;
using System.IO;
using Xunit;

namespace weldaVo.Work.Tools.Tests
{
    public class SelfUpdateTests : IDisposable
    {
        public SelfUpdateTests() => Host.Reset();

        public void Dispose() => Host.Reset();

        [Fact]
        public void SelfUpdateFetchesTheToastAppAndTheUpdater()
        {
            using (var server = new UpdateServer())
            {
                // The second test writes no ini, to reach the last-known-good fallback.
                server.WriteIni("");
                server.Put("weldaVoUpdaterToast.exe", "toast");
                server.Put("evdaRio.exe", "updater");

                Assert.Equal(0, Host.Run("self_update", "/role", "dev"));

                // Downloads are saved under their served names with a "SelfUpdated" prefix.
                Assert.Equal("toast", File.ReadAllText(Path.Combine(Host.UpdaterDownloads, "SelfUpdatedweldaVoUpdaterToast.exe")));
                Assert.Equal("updater", File.ReadAllText(Path.Combine(Host.UpdaterDownloads, "SelfUpdatedevdaRio.exe")));
            }
        }

        [Fact]
        public void WithoutUpdateIniTheLastKnownGoodServerIsUsedAndAMissingUpdaterFailsTheRun()
        {
            using (var server = new UpdateServer())
            {
                server.Put("weldaVoUpdaterToast.exe", "toast");
                WOptionsSettings.LastKnownGoodServerPath = server.Folder;
                WOptionsSettings.LastKnownGoodServerType = "lfs";

                // Only the toast app is served, so the missing evdaRio.exe makes the run return
                // -1.
                Assert.Equal(-1, Host.Run("self_update", "/role", "dev"));

                // update.ini is rebuilt from the last-known-good settings; removing "\r" makes the
                // check hold with either line ending.
                Assert.Equal($"[general]\nserver={server.Folder}\ntype=lfs\n", File.ReadAllText(Path.Combine(Host.Configs, "update.ini")).Replace("\r", ""));
                Assert.True(File.Exists(Path.Combine(Host.UpdaterDownloads, "SelfUpdatedweldaVoUpdaterToast.exe")));
                Assert.False(File.Exists(Path.Combine(Host.UpdaterDownloads, "SelfUpdatedevdaRio.exe")));
            }
        }
    }
}
