/*
 * The plugins on disk and the official site. Each plugin lives in PluginsDir\<id> with its
 * manifest.json; which ones are disabled and which ribbon slot each holds are kept in state.json
 * under Root, so an update that replaces a plugin's folder keeps both. The site's catalog,
 * download counts and packages are read over HTTP (or from disk, for file: URLs) from the URLs in
 * config.json, whose defaults are the official site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace GALRANO.Host
{
    /// <summary>
    /// Every call reloads state.json or config.json from disk; nothing is kept in memory between
    /// calls.
    /// </summary>
    public static class Store
    {
        /// <summary>%APPDATA%\GALRANO：插件、状态、配置、日志和宿主更新都在这里。</summary>
        public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALRANO");
        public static string PluginsDir => Path.Combine(Root, "plugins");
        static string StatePath => Path.Combine(Root, "state.json");
        static string ConfigPath => Path.Combine(Root, "config.json");

        /// <summary>
        /// Serialises each load-change-save of state.json within this process, so two callers can't
        /// overwrite each other's change.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// One client for all requests; after 30 seconds a request fails with
        /// TaskCanceledException, which Describe reports as a timeout.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        sealed class State
        {
            [JsonPropertyName("disabled")] public List<string> Disabled { get; set; } = new List<string>();
            /// <summary>
            /// Slot number, 1 to App.MaxSlots, to the plugin id holding that ribbon slot.
            /// </summary>
            [JsonPropertyName("slots")]    public Dictionary<int, string> Slots { get; set; } = new Dictionary<int, string>();
        }

        static State LoadState()
        {
            if (!File.Exists(StatePath)) return new State();
            // A missing file gives an empty state, and so does a file holding JSON null; malformed
            // JSON throws to the caller.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
        }

        static void SaveState(State s)
        {
            // Creates Root first so the first save on a new machine succeeds.
            Directory.CreateDirectory(Root);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(s));
        }

        /// <summary>已安装的插件，按名称排序；读不出 manifest 的目录（含安装中的临时目录）跳过。</summary>
        public static List<Installed> List()
        {
            var list = new List<Installed>();
            if (!Directory.Exists(PluginsDir)) return list;
            HashSet<string> disabled;
            // The lock covers only reading the state; the folder scan runs outside it.
            lock (Gate) disabled = new HashSet<string>(LoadState().Disabled);
            foreach (var dir in Directory.GetDirectories(PluginsDir))
            {
                try
                {
                    var m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")));
                    // The folder name must equal the manifest id, which skips the temporary
                    // .install- folders and renamed copies.
                    if (m == null || m.Id != Path.GetFileName(dir)) continue;
                    list.Add(new Installed { Manifest = m, Dir = dir, Enabled = !disabled.Contains(m.Id) });
                }
                catch { }
            }
            return list.OrderBy(p => p.Manifest.Name, StringComparer.CurrentCulture).ToList();
        }

        public static string PluginInSlot(int slot)
        {
            lock (Gate) return LoadState().Slots.TryGetValue(slot, out var id) ? id : null;
        }

        /// <summary>已有槽位就沿用，否则取最小的空槽；12 个都占满时返回 0。</summary>
        public static int AssignSlot(string id)
        {
            lock (Gate)
            {
                var s = LoadState();
                // An id already placed keeps its slot: with slots {1:a, 3:b}, AssignSlot("b")
                // gives 3, while AssignSlot("c") takes 2 and saves.
                foreach (var kv in s.Slots) if (kv.Value == id) return kv.Key;
                for (int slot = 1; slot <= App.MaxSlots; slot++)
                {
                    if (s.Slots.ContainsKey(slot)) continue;
                    s.Slots[slot] = id;
                    SaveState(s);
                    return slot;
                }
                return 0;
            }
        }

        public static void ReleaseMissingSlots(IEnumerable<string> installedIds)
        {
            var keep = new HashSet<string>(installedIds);
            lock (Gate)
            {
                var s = LoadState();
                // Keys are collected into a list first, since removing from the dictionary while
                // enumerating it would throw.
                var gone = s.Slots.Where(kv => !keep.Contains(kv.Value)).Select(kv => kv.Key).ToList();
                // Nothing is written when every slot still belongs to an installed plugin.
                if (gone.Count == 0) return;
                foreach (var slot in gone) s.Slots.Remove(slot);
                SaveState(s);
            }
        }

        public static void SetEnabled(string id, bool enabled)
        {
            lock (Gate)
            {
                var s = LoadState();
                // Removing first avoids a second entry when an id that is already disabled is
                // disabled again.
                s.Disabled.Remove(id);
                if (!enabled) s.Disabled.Add(id);
                SaveState(s);
            }
        }

        public static void Uninstall(string id)
        {
            string dir = Path.Combine(PluginsDir, id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Clears any disabled mark so a later install of the same id starts enabled; the slot
            // stays until ReleaseMissingSlots drops it.
            SetEnabled(id, true);
        }

        /// <summary>
        /// Installs a .thlp package (a zip with manifest.json at its root). It is unpacked into a
        /// temporary folder first and checked there, so a refused package installs nothing; an
        /// accepted one replaces the folder of the same id.
        /// </summary>
        public static Manifest InstallPackage(string path)
        {
            Directory.CreateDirectory(PluginsDir);
            // Under PluginsDir so the final Directory.Move stays on one volume; the leading dot
            // can't begin an id InstallPackage accepts.
            string temp = Path.Combine(PluginsDir, ".install-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The trailing separator stops a sibling such as .install-abcX from passing the
                // prefix test for .install-abc.
                string root = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                using (var arc = ZipFile.OpenRead(path))
                    HostUpdater.ExtractInto(arc, temp, "插件包");
                string mf = Path.Combine(temp, "manifest.json");
                if (!File.Exists(mf)) throw new InvalidDataException("插件包里没有 manifest.json");
                var m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(mf));
                // The id names the plugin folder, so it must start with an ASCII letter or digit
                // and use only those and - _ .; "my-tool.v2" passes, "../x" and ".hidden" do not.
                if (m == null || m.Id.Length == 0 || !NetCompat.IsAsciiLetterOrDigit(m.Id[0])
                    || !m.Id.All(c => NetCompat.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.'))
                    throw new InvalidDataException("插件 id 无效：" + m?.Id);
                // A Python entry is a path and must resolve inside the unpacked folder, so
                // "../run.py" is refused; a DLL entry is a class name and only needs to be
                // non-blank.
                if (string.IsNullOrWhiteSpace(m.Entry)
                    || m.IsPython && !Path.GetFullPath(Path.Combine(temp, m.Entry)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("插件入口无效：" + m.Entry);

                string target = Path.Combine(PluginsDir, m.Id);
                // Directory.Move needs the target absent, so an installed copy of the same id is
                // removed first; state.json entries for the id are untouched.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(temp, target);
                return m;
            }
            finally
            {
                // After a successful move the temp folder is gone and nothing happens; after a
                // refusal the unpacked files are removed, and a failure here is ignored so it
                // can't replace the original exception.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }
        }

        public static StoreConfig LoadConfig()
        {
            // Defaults apply when config.json is missing or deserializes to null.
            return File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<StoreConfig>(File.ReadAllText(ConfigPath)) ?? new StoreConfig()
                : new StoreConfig();
        }

        public static async Task<List<CatalogItem>> FetchCatalogAsync()
        {
            string raw = await ReadTextAsync(LoadConfig().CatalogUrl);
            return JsonSerializer.Deserialize<List<CatalogItem>>(raw) ?? new List<CatalogItem>();
        }

        /// <summary>插件 id → 官网统计的下载次数。</summary>
        public static async Task<Dictionary<string, long>> FetchDownloadCountsAsync()
        {
            string raw = await ReadTextAsync(LoadConfig().CountsUrl);
            return JsonSerializer.Deserialize<Dictionary<string, long>>(raw) ?? new Dictionary<string, long>();
        }

        /// <summary>下载目录里的插件包，SHA256 一致才安装；装好立即可用。</summary>
        public static async Task<Manifest> InstallFromCatalogAsync(CatalogItem c)
        {
            // A relative Url is resolved against the catalog's own address:
            // ".../store/catalog.json" with "pkgs/a.thlp" gives ".../store/pkgs/a.thlp".
            byte[] pkg = await ReadBytesAsync(ResolveUrl(LoadConfig().CatalogUrl, c.Url));
            // The hash is checked on the downloaded bytes before anything is written to disk.
            if (string.IsNullOrWhiteSpace(c.Sha256) || !string.Equals(Sha256Hex(pkg), c.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("插件包校验失败（SHA256 不一致），已放弃安装。");
            // InstallPackage reads from a path, so the bytes go to a uniquely named temp file that
            // is deleted whatever the outcome.
            string file = Path.Combine(Path.GetTempPath(), "GALRANO-" + Guid.NewGuid().ToString("N") + ".thlp");
            await NetCompat.WriteAllBytesAsync(file, pkg);
            try { return InstallPackage(file); }
            finally { try { File.Delete(file); } catch { } }
        }

        /// <summary>remote 比 local 新（按 x.y.z 比较）；任一版本号无效时为 false。</summary>
        public static bool IsNewer(string remote, string local)
        {
            // Both strings must parse as System.Version, which needs two to four numeric parts:
            // "1" or "v1.2" gives false.
            return Version.TryParse(remote, out var r) && Version.TryParse(local, out var l)
                && HostUpdater.Norm(r) > HostUpdater.Norm(l);
        }

        /// <summary>给状态栏用的一句话。</summary>
        public static string Describe(Exception ex)
        {
            if (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            if (ex is TaskCanceledException) return "连接网站超时";
            // The inner exception usually carries the network reason; without one the exception's
            // own message is used.
            if (ex is HttpRequestException) return "无法连接网站：" + (ex.InnerException ?? ex).Message;
            if (ex is JsonException) return "网站返回的数据无法识别";
            return ex.Message;
        }

        /// <summary>读网站上的文本；file: 地址（本地或共享目录的镜像）直接读文件。</summary>
        public static async Task<string> ReadTextAsync(string url)
        {
            // The Uri constructor throws on a relative or malformed address.
            var u = new Uri(url);
            if (u.IsFile) return await NetCompat.ReadAllTextAsync(u.LocalPath);
            using (var r = await Http.GetAsync(url))
            {
                // A non-success status throws HttpRequestException, which Describe turns into its
                // connection message.
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsStringAsync();
            }
        }

        public static async Task<byte[]> ReadBytesAsync(string url)
        {
            var u = new Uri(url);
            if (u.IsFile) return await NetCompat.ReadAllBytesAsync(u.LocalPath);
            using (var r = await Http.GetAsync(url))
            {
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>相对地址按 baseUrl 解析，绝对地址原样返回。</summary>
        public static string ResolveUrl(string baseUrl, string url) => new Uri(new Uri(baseUrl), url).AbsoluteUri;

        /// <summary>
        /// Hex case doesn't matter to InstallFromCatalogAsync, which compares ignoring case.
        /// </summary>
        public static string Sha256Hex(byte[] data) => NetCompat.ToHex(NetCompat.Sha256(data));
    }
}
