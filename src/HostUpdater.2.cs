/*
 * Stages host updates in three phases. CheckAsync fetches the release description from the
 * configured URL. DownloadAndStageAsync then downloads the package for this runtime's build,
 * verifies its SHA256, extracts it into a folder under UpdatesDir, checks the assembly version
 * inside, and records pending.json. On exit, LaunchApplierIfPending writes the embedded PowerShell
 * script and starts it detached so it can copy files after this process ends. pending.json is the
 * shared state: Pending reads it, CleanupIfApplied drops it once the installed version has caught
 * up, and ClearPending deletes both the record and its staging folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GALRANO.Host;

public static class HostUpdater
{
    /// <summary>
    /// Shared by host.json parsing and by reading and writing pending.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // -- 版本 / 构建 ----------------------------------------------------------

    /// <summary>当前宿主版本（只看前三段，忽略构建版）。</summary>
    public static Version Current => Norm(typeof(HostUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>本机该用哪一份构建：运行时主版本 &lt; 10 → "net8"，否则 "net10"。</summary>
    public static string Build => Environment.Version.Major < 10 ? "net8" : "net10";

    /// <summary>宿主更新的落点：Store.Root 下的 updates。</summary>
    public static string UpdatesDir => Path.Combine(Store.Root, "updates");

    private static string PendingPath => Path.Combine(UpdatesDir, "pending.json");

    /// <summary>GALRANO.Host.dll 所在目录。</summary>
    public static string HostDir => Path.GetDirectoryName(typeof(HostUpdater).Assembly.Location)!;

    /// <summary>版本目录（含 GALRANO.addin），即 HostDir 的上一级。</summary>
    public static string TargetDir => Directory.GetParent(HostDir)!.FullName;

    public static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// A null or unparsable remote string gives false.
    /// </summary>
    public static bool IsNewer(string? remote) => Version.TryParse(remote, out var v) && Norm(v) > Current;

    // -- 检查 -----------------------------------------------------------------

    /// <summary>读 host.json。失败就抛，调用方兜住。</summary>
    public static async Task<HostRelease?> CheckAsync()
    {
        var cfg = Store.LoadConfig();
        var text = await Store.ReadTextAsync(cfg.HostUpdateUrl);
        var rel = JsonSerializer.Deserialize<HostRelease>(text, Json);
        // Returns null for JSON "null" or an unparsable version; download and JSON errors still
        // propagate.
        return rel is not null && Version.TryParse(rel.Version, out _) ? rel : null;
    }

    // -- 下载 / 落盘 ----------------------------------------------------------

    /// <summary>下载本机这份构建的包 → 校验 SHA256 → 解压到 updates\host-x.y.z-net8 → 写 pending。Revit **不关**。</summary>
    public static async Task<PendingUpdate> DownloadAndStageAsync(HostRelease rel, Action<string>? progress = null)
    {
        if (!Version.TryParse(rel.Version, out _))
            throw new InvalidDataException("host.json 的版本号无效");
        // Assets are keyed by Build, so a net10 runtime looks up "net10".
        if (!rel.Assets.TryGetValue(Build, out var asset) || string.IsNullOrWhiteSpace(asset.Url))
            throw new InvalidDataException($"这个版本没有提供 {Build} 的更新包");
        if (string.IsNullOrWhiteSpace(asset.Sha256))
            throw new InvalidDataException("更新包缺少 SHA256 校验值，已拒绝安装");

        var zipUrl = Store.ResolveUrl(Store.LoadConfig().HostUpdateUrl, asset.Url)!;
        progress?.Invoke($"正在下载 v{rel.Version}（{Build}）…");
        var bytes = await Store.ReadBytesAsync(zipUrl);

        progress?.Invoke("正在校验…");
        // The hash covers the whole in-memory package, and the comparison trims the expected value
        // and ignores case, so uppercase hex in host.json also matches.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(sha, asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包校验失败（SHA256 不一致），已放弃。可能是下载损坏或被篡改。");

        Directory.CreateDirectory(UpdatesDir);
        var staging = Path.Combine(UpdatesDir, $"host-{rel.Version}-{Build}");
        // Restaging the same version wipes the earlier extraction so old files cannot mix with the
        // new ones.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        try
        {
            using (var ms = new MemoryStream(bytes))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // The trailing separator stops a sibling such as "host-1.2.3-net8x" from passing
                // the prefix check.
                var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                foreach (var e in zip.Entries)
                {
                    // Directory entries have an empty Name; their folders are created on demand
                    // below.
                    if (string.IsNullOrEmpty(e.Name)) continue;   // 目录条目
                    var dest = Path.GetFullPath(Path.Combine(staging, e.FullName));
                    // An entry like "../x.dll" resolves outside root and aborts the whole staging.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"更新包含非法路径：{e.FullName}");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                }
            }

            // 没 DLL 就别往下走
            var dll = Path.Combine(staging, "GALRANO", "GALRANO.Host.dll");
            // The expected layout is GALRANO.addin at the staging root and the DLL in a GALRANO
            // subfolder, mirroring TargetDir and HostDir.
            if (!File.Exists(dll) || !File.Exists(Path.Combine(staging, "GALRANO.addin")))
                throw new InvalidDataException("更新包内容不完整（缺少 GALRANO.Host.dll 或 GALRANO.addin）");
            // 包里程序集的版本必须跟它声明的一致，否则会陷入「更新后仍报有新版」
            var actual = Norm(AssemblyName.GetAssemblyName(dll).Version ?? new Version(0, 0, 0));
            if (actual != Norm(Version.Parse(rel.Version)))
                throw new InvalidDataException($"更新包里的程序版本（{actual}）与 host.json 声明（{rel.Version}）不一致");
        }
        catch
        {
            // Any failure removes the partial staging folder, and delete errors are swallowed so
            // the original exception is the one rethrown.
            try { Directory.Delete(staging, true); } catch { }
            throw;
        }

        var p = new PendingUpdate
        {
            Version = rel.Version,
            Build = Build,
            Staging = staging,
            Created = DateTime.UtcNow.ToString("o"),
        };
        // Written only after every check passes, replacing any earlier pending record.
        File.WriteAllText(PendingPath, JsonSerializer.Serialize(p, Json));
        progress?.Invoke($"v{rel.Version} 已下载，关闭 Revit 后自动安装。");
        return p;
    }

    public static PendingUpdate? Pending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;
            var p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingPath), Json);
            // A record whose staging folder has vanished counts as absent, and read or parse
            // errors also yield null.
            return p is not null && Directory.Exists(p.Staging) ? p : null;
        }
        catch { return null; }
    }

    public static void ClearPending()
    {
        try
        {
            var p = Pending();
            // Pending returns null when staging is missing, so only an existing folder is deleted;
            // pending.json is removed either way.
            if (p is not null && Directory.Exists(p.Staging)) Directory.Delete(p.Staging, true);
        }
        catch { }
        try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
    }

    /// <summary>下次加载时调用：待装版本已不比当前新（或版本号无效）时，把它清理掉。</summary>
    public static void CleanupIfApplied()
    {
        var p = Pending();
        if (p is null)
        {
            // pending.json may still exist here if it was unreadable or pointed to a missing
            // folder.
            try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { }
            return;
        }
        // With Current 1.2.3, a pending 1.2.3 is cleared as applied, while a pending 1.2.4 is
        // kept.
        if (!Version.TryParse(p.Version, out var v) || Norm(v) <= Current) ClearPending();
    }

    // -- 退出后安装 ------------------------------------------------------------

    /// <summary>
    /// 退出时调用：启动 apply-update.ps1，等本进程退出后覆盖 DLL、删暂存目录。
    /// 只在「确实装上了」时才删 pending.json，避免静默失败后永远不更新。
    /// </summary>
    public static bool LaunchApplierIfPending()
    {
        try
        {
            var p = Pending();
            // Same test as CleanupIfApplied: nothing is launched unless the staged version is
            // newer than the running one.
            if (p is null || !Version.TryParse(p.Version, out var v) || Norm(v) <= Current) return false;

            Directory.CreateDirectory(UpdatesDir);
            var script = Path.Combine(UpdatesDir, "apply-update.ps1");
            using (var src = typeof(HostUpdater).Assembly.GetManifestResourceStream("GALRANO.Host.apply-update.ps1")
                             ?? throw new InvalidOperationException("缺少内置的 apply-update.ps1"))
            using (var dst = File.Create(script))
                src.CopyTo(dst);
            // PS 5.1 读无 BOM 的 UTF-8 会按 ANSI 解码，中文日志会成乱码 —— 补上 BOM
            var text = File.ReadAllText(script);
            // Rewrites the copied script through an encoding that emits a BOM.
            File.WriteAllText(script, text, new UTF8Encoding(true));

            // Every path is quoted, and PendingPath is passed so the script itself decides when to
            // delete the record.
            var args =
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\" " +
                $"-RevitPid {Environment.ProcessId} -Staging \"{p.Staging}\" -Target \"{TargetDir}\" " +
                $"-Version \"{p.Version}\" -Log \"{Path.Combine(Store.Root, "logs", "update.log")}\" " +
                $"-Backup \"{Path.Combine(UpdatesDir, "backup")}\" -Pending \"{PendingPath}\"";

            // The process is not awaited; this method returns as soon as it starts.
            Process.Start(new ProcessStartInfo("powershell.exe", args)
            {
                UseShellExecute = true,            // 独立启动，避免父子进程被一起等/一起掐
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            return true;
        }
        catch { return false; }
    }
}
