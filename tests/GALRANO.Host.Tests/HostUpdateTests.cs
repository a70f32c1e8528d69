// Host self-update: staging from the site stand-in, apply-update.ps1 under pwsh, and the cleanup
// at the next start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GALRANO.Host.Tests
{
    public class HostUpdateTests : SiteSandbox
    {
        /// <summary>Publishes host.json and a host package whose GALRANO.Host.dll has dllVersion.</summary>
        void PublishHost(string version, string dllVersion, string asset = "net472", string sha256 = null, string extraEntry = null)
        {
            // One compiled DLL per dllVersion, reused by later calls in the same sandbox.
            string dll = Path.Combine(Temp, "host-build-" + dllVersion, "GALRANO.Host.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            // The assembly version is the only content, so a release 1.1.0 can carry a 1.0.9 DLL
            // for the mismatch case.
            if (!File.Exists(dll)) Compile("[assembly: System.Reflection.AssemblyVersion(\"" + dllVersion + "\")] class Host { }", dll);
            var files = new Dictionary<string, byte[]>
            {
                ["GALRANO.addin"] = Encoding.UTF8.GetBytes("<RevitAddIns/>"),
                ["GALRANO/GALRANO.Host.dll"] = File.ReadAllBytes(dll),
            };
            // Adds a one-byte entry under any name, such as "../evil.dll" for the escape case.
            if (extraEntry != null) files[extraEntry] = new byte[1];
            string zip = Zip(Path.Combine(Site, "host", "GALRANO-" + version + ".zip"), files);
            // host.json lists one asset under the given build key, with the zip's bare file name
            // beside host.json and, unless overridden, the zip's true hash.
            File.WriteAllText(Path.Combine(Site, "host", "host.json"), "{\"version\":\"" + version + "\",\"notes\":\"更快\",\"assets\":{\"" + asset
                + "\":{\"url\":\"GALRANO-" + version + ".zip\",\"sha256\":\"" + (sha256 ?? Store.Sha256Hex(File.ReadAllBytes(zip))) + "\"}}}");
        }

        [Fact]
        public async Task ANewerHostIsStagedWithItsMarker()
        {
            PublishHost("1.1.0", "1.1.0");

            var rel = await HostUpdater.CheckAsync();
            // Holds only while the assembly under test is older than 1.1.0.
            Assert.True(HostUpdater.IsNewer(rel.Version));
            // Staging must also write the pending marker that Pending reads back.
            var p = await HostUpdater.DownloadAndStageAsync(rel);

            Assert.Equal("1.1.0", HostUpdater.Pending().Version);
            Assert.True(File.Exists(Path.Combine(p.Staging, "GALRANO.addin")));
            Assert.True(File.Exists(Path.Combine(p.Staging, "GALRANO", "GALRANO.Host.dll")));
        }

        [Theory]
        [InlineData("sha256", "SHA256")]
        [InlineData("no asset", "net472")]
        [InlineData("dll version", "1.0.9")]
        [InlineData("entry outside", "../evil.dll")]
        public async Task ABadHostPackageIsRefusedAndLeavesNoStaging(string kind, string inMessage)
        {
            // Each case breaks one thing: a hash that doesn't match, only a net8 asset, a DLL
            // versioned 1.0.9, or an entry that climbs out of the package.
            PublishHost("1.1.0", kind == "dll version" ? "1.0.9" : "1.1.0", kind == "no asset" ? "net8" : "net472",
                kind == "sha256" ? new string('0', 64) : null, kind == "entry outside" ? "../evil.dll" : null);

            var ex = await Assert.ThrowsAsync<InvalidDataException>(async () => await HostUpdater.DownloadAndStageAsync(await HostUpdater.CheckAsync()));

            // The message names the failed check, for example net472 for the missing asset.
            Assert.Contains(inMessage, ex.Message);
            Assert.Null(HostUpdater.Pending());
            // Either there is no updates folder at all or there is one without any staging
            // subfolder.
            Assert.False(Directory.Exists(HostUpdater.UpdatesDir) && Directory.GetDirectories(HostUpdater.UpdatesDir).Length > 0);
        }

        string Target => Path.Combine(Temp, "Addins");
        string Staging => Path.Combine(Temp, "staging");
        string PendingFile => Path.Combine(Temp, "pending.json");
        string Log => Path.Combine(Temp, "logs", "update.log");

        /// <summary>
        /// The contents are markers the asserts read back to tell old files from new.
        /// </summary>
        static void Lay(string dir, string galrano, string addin)
        {
            Directory.CreateDirectory(Path.Combine(dir, "GALRANO"));
            File.WriteAllText(Path.Combine(dir, "GALRANO", "GALRANO.Host.dll"), galrano);
            File.WriteAllText(Path.Combine(dir, "GALRANO.addin"), addin);
        }

        /// <summary>Runs the embedded script with pwsh for a Revit process that has already exited.</summary>
        int RunScript()
        {
            // Gives the script a marker to delete on success; the asserts only check whether it
            // exists.
            File.WriteAllText(PendingFile, "{}");
            string script = Path.Combine(Temp, "apply-update.ps1");
            // The script ships as an embedded resource of the host assembly and is copied out to
            // run.
            using (var s = typeof(HostUpdater).Assembly.GetManifestResourceStream("GALRANO.Host.apply-update.ps1"))
            using (var f = File.Create(script)) s.CopyTo(f);
            // Starts and waits out a short process so its id belongs to no running process,
            // leaving the script no Revit to wait for; needs true and pwsh on PATH.
            var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            gone.WaitForExit();
            var ps = Process.Start(new ProcessStartInfo("pwsh", "-NoProfile -File \"" + script + "\" -RevitPid " + gone.Id
                + " -Staging \"" + Staging + "\" -Target \"" + Target + "\" -Version 1.1.0 -Log \"" + Log
                + "\" -Backup \"" + Path.Combine(Temp, "backup") + "\" -Pending \"" + PendingFile + "\"") { UseShellExecute = false });
            ps.WaitForExit();
            // 0 when the install completed and 1 when it rolled back, per the two tests below.
            return ps.ExitCode;
        }

        [Fact]
        public void TheScriptInstallsTheStagedPackageAndClearsTheMarker()
        {
            Lay(Target, "old", "old");
            Lay(Staging, "new", "new");

            Assert.Equal(0, RunScript());

            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "GALRANO.addin")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "GALRANO", "GALRANO.Host.dll")));
            // Success removes both the staging folder and the marker.
            Assert.False(Directory.Exists(Staging));
            Assert.False(File.Exists(PendingFile));
            Assert.Contains("安装完成", File.ReadAllText(Log));
        }

        [Fact]
        public void TheScriptRestoresTheBackupWhenTheTargetCannotBeWritten()
        {
            Lay(Staging, "new", "new");
            // Root writes through file modes, so a folder stands where the DLL must go: writing the
            // DLL is denied, as a locked one is, after GALRANO.addin was already replaced.
            Lay(Target, "", "old");
            // The DLL file is removed and a directory of the same name put in its place, so
            // copying the new DLL there fails.
            File.Delete(Path.Combine(Target, "GALRANO", "GALRANO.Host.dll"));
            string inTheWay = Path.Combine(Target, "GALRANO", "GALRANO.Host.dll", "old.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(inTheWay));
            File.WriteAllText(inTheWay, "old");

            Assert.Equal(1, RunScript());

            // GALRANO.addin was replaced before the failure and must be back to old from the
            // backup.
            Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "GALRANO.addin")));
            Assert.Equal("old", File.ReadAllText(inTheWay));
            // On rollback the marker and staging folder are kept.
            Assert.True(File.Exists(PendingFile));
            Assert.True(Directory.Exists(Staging));
            Assert.Contains("已还原备份", File.ReadAllText(Log));
        }

        [Theory]
        [InlineData("1.0.0", false)]
        [InlineData("9.0.0", true)]
        public void CleanupClearsAnAppliedUpdateAndKeepsANewerOne(string version, bool kept)
        {
            string staging = Path.Combine(HostUpdater.UpdatesDir, "host-" + version + "-net472");
            Directory.CreateDirectory(staging);
            File.WriteAllText(Path.Combine(HostUpdater.UpdatesDir, "pending.json"), "{\"version\":\"" + version + "\",\"staging\":" + System.Text.Json.JsonSerializer.Serialize(staging) + "}");

            // 1.0.0 is taken as not newer than the running host, so it counts as applied and is
            // cleared; 9.0.0 is newer and survives.
            HostUpdater.CleanupIfApplied();

            Assert.Equal(kept, HostUpdater.Pending() != null);
            Assert.Equal(kept, Directory.Exists(staging));
        }
    }
}
