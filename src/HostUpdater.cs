/*
 * Stages a host update without installing it. CheckAsync reads the release manifest from the
 * configured URL. DownloadAndStageAsync takes the asset for this build, checks its SHA256, unpacks
 * it into UpdatesDir, checks the package layout and assembly version, and writes pending.json
 * last. At startup, CleanupIfApplied drops the marker once the running version has caught up.
 * LaunchApplierIfPending hands a newer staged package to an embedded PowerShell script, along with
 * this process's id, the staging folder, the target folder and the marker path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALRANO.Host
{
    /// <summary>宿主的自更新：版本取程序集版本，下载校验后暂存，安装由外部脚本在 Revit 退出后执行。目标目录是 %APPDATA%\Autodesk\Revit\Addins\&lt;year&gt;。</summary>
    public static class HostUpdater
    {
        public static Version Current => Norm(typeof(HostUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0));
        public static string Build => "net472";
        public static string UpdatesDir => Path.Combine(Store.Root, "updates");
        static string PendingPath => Path.Combine(UpdatesDir, "pending.json");

        /// <summary>GALRANO.Host.dll 所在目录（%APPDATA%\...\Addins\&lt;year&gt;\GALRANO）。</summary>
        public static string HostDir => Path.GetDirectoryName(typeof(HostUpdater).Assembly.Location)!;
        /// <summary>落地根：%APPDATA%\Autodesk\Revit\Addins\&lt;year&gt;。</summary>
        public static string TargetDir => Directory.GetParent(HostDir)!.FullName;

        /// <summary>
        /// Revision is dropped and a missing Build becomes 0. For example, "1.2" parses with Build
        /// -1 and becomes 1.2.0, so it equals 1.2.0.0.
        /// </summary>
        public static Version Norm(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0));

        /// <summary>程序集版本常为 1.0.0.0，和 host.json 的 1.0.0 必须补齐后再比。</summary>
        public static bool IsNewer(string remote) => Version.TryParse(remote, out var r) && Norm(r) > Current;

        public static async Task<HostRelease?> CheckAsync()
        {
            // A bad download or malformed JSON throws from here. Only a null document or an
            // unparsable version gives null.
            string raw = await Store.ReadTextAsync(Store.LoadConfig().HostUpdateUrl);
            var rel = JsonSerializer.Deserialize<HostRelease>(raw, Json);
            return rel != null && Version.TryParse(rel.Version, out _) ? rel : null;
        }

        /// <summary>下载、校验 SHA256、解压到暂存。不装——装由退出后的脚本做。</summary>
        public static async Task<PendingUpdate> DownloadAndStageAsync(HostRelease rel, Action<string>? progress = null)
        {
            if (!Version.TryParse(rel.Version, out _)) throw new InvalidDataException("host.json 的版本号无效");
            // Assets is keyed by build name, so only the "net472" entry is considered.
            if (!rel.Assets.TryGetValue(Build, out var asset) || string.IsNullOrWhiteSpace(asset.Url))
                throw new InvalidDataException($"这个版本没有提供 {Build} 的更新包");
            if (string.IsNullOrWhiteSpace(asset.Sha256))
                throw new InvalidDataException("更新包缺少 SHA256 校验值，已拒绝安装");

            // The asset URL is passed through Store.ResolveUrl together with the manifest URL.
            string url = Store.ResolveUrl(Store.LoadConfig().HostUpdateUrl, asset.Url);
            progress?.Invoke($"正在下载 v{rel.Version}（{Build}）…");
            byte[] zip = await Store.ReadBytesAsync(url);

            progress?.Invoke("正在校验…");
            // The expected value is trimmed and compared without regard to case, so uppercase hex
            // in host.json still matches.
            if (!string.Equals(Store.Sha256Hex(zip), asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包校验失败（SHA256 不一致），已放弃。可能是下载损坏或被篡改。");

            Directory.CreateDirectory(UpdatesDir);
            string staging = Path.Combine(UpdatesDir, $"host-{rel.Version}-{Build}");
            // A leftover folder for the same version and build is wiped, so files from an earlier
            // attempt never mix with this package.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);

            try
            {
                using (var ms = new MemoryStream(zip))
                using (var arc = new ZipArchive(ms, ZipArchiveMode.Read))
                    ExtractInto(arc, staging, "更新包");
                // The package must put the DLL under GALRANO\ and the .addin file at its root,
                // matching the layout beneath TargetDir.
                string dll = Path.Combine(staging, "GALRANO", "GALRANO.Host.dll");
                if (!File.Exists(dll) || !File.Exists(Path.Combine(staging, "GALRANO.addin")))
                    throw new InvalidDataException("更新包内容不完整（缺少 GALRANO.Host.dll 或 GALRANO.addin）");
                var haveVer = Norm(AssemblyName.GetAssemblyName(dll).Version ?? new Version(0, 0, 0));
                if (haveVer != Norm(Version.Parse(rel.Version)))
                    throw new InvalidDataException($"更新包里的程序版本（{haveVer}）与 host.json 声明（{rel.Version}）不一致");
            }
            catch
            {
                // Any failure removes the half-written folder and rethrows the original exception,
                // so no partial staging is left for Pending to find.
                try { Directory.Delete(staging, true); } catch { }
                throw;
            }

            var pending = new PendingUpdate { Version = rel.Version, Build = Build, Staging = staging, Created = DateTime.UtcNow.ToString("o") };
            // The marker is written only after every check has passed. It overwrites any earlier
            // pending version.
            File.WriteAllText(PendingPath, JsonSerializer.Serialize(pending, Json));
            progress?.Invoke($"v{rel.Version} 已下载，关闭 Revit 后自动安装。");
            return pending;
        }

        /// <summary>
        /// Unpacks every file entry of a package (the host's or a plugin's) into folder.
        /// </summary>
        internal static void ExtractInto(ZipArchive arc, string folder, string package)
        {
            // The trailing separator keeps a sibling such as "host-1.2.0-net472x" from
            // passing the prefix test.
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            foreach (var entry in arc.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) continue;       // 目录项
                // An entry like "../x.dll" resolves outside the root and aborts the whole
                // extraction.
                string dest = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{package}含非法路径：{entry.FullName}");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }

        public static PendingUpdate? Pending()
        {
            try
            {
                if (!File.Exists(PendingPath)) return null;
                var p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingPath), Json);
                // A marker whose staging folder is gone, or one that cannot be read, counts as no
                // update.
                return p != null && Directory.Exists(p.Staging) ? p : null;
            }
            catch { return null; }
        }

        /// <summary>清掉待装标记和暂存目录（装完了、用户撤回了、放弃了）。</summary>
        public static void ClearPending()
        {
            try
            {
                var p = Pending();
                // Staging and marker are removed in separate try blocks, so a locked staging file
                // does not keep the marker alive.
                if (p != null && Directory.Exists(p.Staging)) Directory.Delete(p.Staging, true);
            }
            catch { }
            try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
        }

        /// <summary>启动时调一次：上次装的就是 pending 这个版本 → 装成功了，清掉标记。</summary>
        public static void CleanupIfApplied()
        {
            var p = Pending();
            // Pending returned null, so any file still present is unreadable or points at a
            // missing folder, and it is deleted.
            if (p == null) { try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { } return; }
            // Example: pending 1.3.0 with Current now 1.3.0 means the install took, so it is
            // cleared. With Current still 1.2.0 the marker stays for another launch.
            if (!Version.TryParse(p.Version, out var v) || Norm(v) <= Current) ClearPending();
        }

        /// <summary>有待装的新版本时拉起 PowerShell 脚本，等 Revit 退出后安装。失败返回 false。</summary>
        public static bool LaunchApplierIfPending()
        {
            try
            {
                var p = Pending();
                // 已经装上的版本不再拉起脚本。
                if (p == null || !Version.TryParse(p.Version, out var v) || Norm(v) <= Current) return false;
                Directory.CreateDirectory(UpdatesDir);
                string script = Path.Combine(UpdatesDir, "apply-update.ps1");
                // The embedded script is rewritten on every launch, replacing whatever copy is on
                // disk.
                using (var s = typeof(HostUpdater).Assembly.GetManifestResourceStream("GALRANO.Host.apply-update.ps1")
                             ?? throw new InvalidOperationException("缺少内置的 apply-update.ps1"))
                using (var f = File.Create(script)) s.CopyTo(f);
                // 统一落盘为带 BOM 的 UTF-8，避免 WinPS 5.1 按 ANSI 读 UTF-8 中文。
                string source = File.ReadAllText(script);
                File.WriteAllText(script, source, new UTF8Encoding(true));
                // The current process id is passed so the script can wait for this process to exit
                // before touching TargetDir.
                string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(script) + " " +
                              "-RevitPid " + Process.GetCurrentProcess().Id + " -Staging " + Quote(p.Staging) +
                              " -Target " + Quote(TargetDir) + " " +
                              "-Version " + Quote(p.Version) + " -Log " + Quote(Path.Combine(Store.Root, "logs", "update.log")) +
                              " -Backup " + Quote(Path.Combine(UpdatesDir, "backup")) + " -Pending " + Quote(PendingPath);
                // True only means PowerShell was started. Whether the install succeeds is learned
                // on a later start through CleanupIfApplied.
                Process.Start(new ProcessStartInfo("powershell.exe", args) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>给命令行参数加引号；结尾的反斜杠加倍，免得它转义掉收尾的引号。</summary>
        static string Quote(string s)
        {
            s = s ?? "";
            // Example: C:\a\ has one trailing backslash, so the result is "C:\a\\" and the closing
            // quote stays a quote.
            int trailing = s.Length - s.TrimEnd('\\').Length;
            return "\"" + s + new string('\\', trailing) + "\"";
        }

        /// <summary>
        /// Shared for reading host.json and pending.json and for writing pending.json.
        /// WriteIndented only affects output.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };
    }
}
