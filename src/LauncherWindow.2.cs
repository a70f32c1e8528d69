/*
 * Builds a plugin launcher window entirely in code: a search box, a host-update banner, Installed
 * and Store tabs, a scrolling list of plugin cards and a status line. Each refresh runs through
 * Render, which recounts available updates from the cached store catalog and then rebuilds the
 * list from either Store.List() or _catalog, depending on _storeTab. On load it starts a silent
 * CheckAllAsync, which fetches the catalog, download counts and host release in parallel, then
 * refreshes the banner and the list. Choosing Run stores the plugin in RunTarget and closes the
 * window, so callers read RunTarget after the window closes. Status text is written only through
 * Flash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace GALRANO.Host
{
    /// <summary>
    /// 插件中心窗口：选一个已安装的插件运行。
    /// Escape 取消；回车运行搜索结果第一个插件。
    /// </summary>
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Shared static brushes used by every card and button; B parses a color string through
        /// BrushConverter.
        /// </summary>
        static readonly Brush Bg = B("#0B0B0E"), Card = B("#14141A"), Line = B("#26262F");
        static readonly Brush Fg = B("#F2F4F7"), Mute = B("#8E96A3");
        static readonly Brush Blue = B("#3B9BFF"), Ok = B("#3DDC97"), Warn = B("#FFC531");
        static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

        readonly TextBox _search = new TextBox();
        readonly StackPanel _list = new StackPanel();
        readonly TextBlock _status = new TextBlock();
        readonly Button _tabInstalled = new Button(), _tabStore = new Button();
        /// <summary>
        /// _catalog stays null until a store fetch finishes, and RenderStore and PluginUpdates
        /// treat null as "not loaded yet". After a failed fetch it becomes an empty list instead,
        /// so the store shows its empty message rather than "connecting" forever. _counts maps
        /// catalog ids to download counts and is replaced as a whole on each successful check.
        /// </summary>
        List<CatalogItem> _catalog; Dictionary<string, long> _counts = new Dictionary<string, long>();
        // 宿主更新提示条
        readonly Border _banner = new Border();
        readonly TextBlock _bannerText = new TextBlock();
        readonly Button _bannerBtn = MakeButton("下载更新", true);
        /// <summary>
        /// Latest host release from the last successful check; it stays null until
        /// HostUpdater.CheckAsync succeeds.
        /// </summary>
        HostRelease _hostRelease;
        /// <summary>
        /// _busy keeps CheckAllAsync from overlapping with itself; _storeTab selects which list
        /// Render draws and turns off Enter-to-run.
        /// </summary>
        bool _busy, _storeTab;
        readonly Button _checkBtn = MakeButton("检查更新", false);
        readonly Button _updateAll = MakeButton("全部更新", true);

        /// <summary>用户点了「运行」的那个插件；没点运行就关掉 = null。</summary>
        public Installed RunTarget { get; private set; }

        public LauncherWindow()
        {
            Title = "天河落 · 插件中心";
            Width = 760; Height = 600; MinWidth = 560; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Bg; Foreground = Fg;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            var root = new DockPanel { Margin = new Thickness(0) };

            var top = new Border { Padding = new Thickness(20, 16, 20, 12), BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            _search.FontSize = 18; _search.Background = Brushes.Transparent; _search.Foreground = Fg; _search.CaretBrush = Blue;
            _search.BorderThickness = new Thickness(0); _search.Padding = new Thickness(2, 6, 2, 6);
            // Every keystroke rebuilds the current tab's list, so the filter applies live.
            _search.TextChanged += (_, _) => Render();
            _search.KeyDown += (_, e) =>
            {
                // Enter does nothing on the store tab, because catalog entries are not runnable
                // installs.
                if (e.Key == Key.Enter && !_storeTab)
                {
                    // Picks the first enabled match in Store.List() order, so a disabled plugin
                    // listed earlier is skipped rather than blocking the run.
                    var run = Filter(Store.List()).FirstOrDefault(p => p.Enabled); // 回车运行第一个
                    if (run != null) Run(run);
                }
            };
            // A placeholder laid over the TextBox in the same Grid cell; with hit testing off,
            // clicks pass through to the TextBox.
            var ph = new TextBlock { Text = "搜索插件…", Foreground = B("#5D5D69"), FontSize = 18, IsHitTestVisible = false, Margin = new Thickness(8, 6, 0, 0) };
            _search.TextChanged += (_, _) => ph.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var searchBox = new Grid();
            var logo = new Image { Source = Icons.Logo(64), Width = 30, Height = 30, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            searchBox.Children.Add(_search);
            searchBox.Children.Add(ph);
            var head = new DockPanel();
            // DockPanel fills the remaining space with its last child, so the logo takes the left
            // edge and the search box gets the rest.
            DockPanel.SetDock(logo, Dock.Left); head.Children.Add(logo); head.Children.Add(searchBox);
            top.Child = head;
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            // 宿主更新提示条（有新版本时自动出现）
            _banner.Background = B("#10263A"); _banner.BorderBrush = B("#1F4A73");
            _banner.BorderThickness = new Thickness(0, 0, 0, 1); _banner.Padding = new Thickness(20, 9, 20, 9);
            // Starts collapsed; UpdateBanner alone decides whether it shows and which message it
            // carries.
            _banner.Visibility = Visibility.Collapsed;
            var br = new DockPanel();
            DockPanel.SetDock(_bannerBtn, Dock.Right);
            _bannerText.Foreground = B("#BFE0FF"); _bannerText.VerticalAlignment = VerticalAlignment.Center;
            _bannerText.TextWrapping = TextWrapping.Wrap; _bannerText.FontSize = 13;
            _bannerBtn.Click += async (_, _) => await StageHostAsync();
            br.Children.Add(_bannerBtn); br.Children.Add(_bannerText);
            _banner.Child = br;
            DockPanel.SetDock(_banner, Dock.Top);
            root.Children.Add(_banner);

            // 页签（已安装 / 商店）
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 10, 20, 0) };
            StyleTab(_tabInstalled, "已安装"); StyleTab(_tabStore, "商店");
            _tabInstalled.Click += (_, _) => { _storeTab = false; Render(); };
            // The tab renders at once, showing cached data or the connecting message, and then
            // refetches the catalog on every click; LoadCatalogAsync re-renders only if the user
            // is still on the store tab.
            _tabStore.Click += async (_, _) => { _storeTab = true; Render(); await LoadCatalogAsync(); };
            tabs.Children.Add(_tabInstalled); tabs.Children.Add(_tabStore);
            var site = new TextBlock
            {
                Text = "官网 pluginhub.example", Foreground = Blue, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 12, 20, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "单击打开官网；右键复制地址（分享插件时把这个地址发给别人）"
            };
            // Opens the site through the shell; any failure is reported in the status line instead
            // of being thrown.
            site.MouseLeftButtonUp += (_, _) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://pluginhub.example") { UseShellExecute = true }); }
                catch (System.Exception ex) { Flash("打开官网失败：" + ex.Message); }
            };
            // Clipboard access can throw when another process holds the clipboard, hence the
            // catch.
            site.MouseRightButtonUp += (_, _) =>
            {
                try { Clipboard.SetText("https://pluginhub.example"); Flash("已复制官网地址：https://pluginhub.example"); }
                catch (System.Exception ex) { Flash("复制官网地址失败：" + ex.Message); }
            };
            var tabRow = new DockPanel();
            DockPanel.SetDock(site, Dock.Right);
            tabRow.Children.Add(site);
            tabRow.Children.Add(tabs);
            DockPanel.SetDock(tabRow, Dock.Top);
            root.Children.Add(tabRow);

            var bottom = new Border { Padding = new Thickness(20, 10, 20, 10), BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            var row = new DockPanel();
            var addBtn = MakeButton("安装插件包…", false);
            addBtn.Click += (_, _) => InstallFromFile();
            // Right-docked children stack inward in the order they are added: addBtn sits at the
            // far right, then _updateAll, then _checkBtn, and _status fills what is left.
            DockPanel.SetDock(addBtn, Dock.Right);
            _checkBtn.Click += async (_, _) => await CheckAllAsync(false);
            // Hidden until Render finds at least one plugin update.
            _updateAll.Visibility = Visibility.Collapsed;
            _updateAll.Click += async (_, _) => await UpdateAllAsync();
            DockPanel.SetDock(_updateAll, Dock.Right);
            DockPanel.SetDock(_checkBtn, Dock.Right);
            _status.Foreground = Mute; _status.VerticalAlignment = VerticalAlignment.Center; _status.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(addBtn); row.Children.Add(_updateAll); row.Children.Add(_checkBtn); row.Children.Add(_status);
            bottom.Child = row;
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Added last, so it fills the space between the top docks and the bottom bar.
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list, Padding = new Thickness(12, 8, 12, 8) };
            root.Children.Add(scroller);

            Content = root;
            // Escape closes without touching RunTarget, which stays null.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            Loaded += (_, _) =>
            {
                _search.Focus();
                Render();
                UpdateBanner();
                Flash($"天河落 v{HostUpdater.Current}　·　正在检查更新…");
                // Started without awaiting; each fetch catches its own exceptions and the finally
                // block resets _busy, so nothing escapes this call.
                _ = CheckAllAsync(silent: true);
            };
        }

        /// <summary>
        /// Searches the concatenation of Name, Id, Description and Category with no separator,
        /// ignoring case, so a query can also match across a field boundary: name "Foo" followed by
        /// id "bar" matches "obar". A blank or whitespace-only query returns the source unchanged.
        /// </summary>
        IEnumerable<Installed> Filter(IEnumerable<Installed> src)
        {
            var q = _search.Text.Trim();
            if (q.Length == 0) return src;
            return src.Where(p => (p.Manifest.Name + p.Manifest.Id + p.Manifest.Description + p.Manifest.Category)
                .Contains(q, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Recomputes the update list on every call, so the tab label and the "update all" button
        /// always follow the current catalog and installs.
        /// </summary>
        void Render()
        {
            _tabInstalled.Foreground = _storeTab ? Mute : Fg;
            _tabStore.Foreground = _storeTab ? Fg : Mute;
            var updates = PluginUpdates();
            _tabInstalled.Content = updates.Count > 0 ? $"已安装 · {updates.Count} 个可更新" : "已安装";
            _updateAll.Visibility = updates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _updateAll.Content = $"全部更新 ({updates.Count})";
            // Cleared before either branch so the two tabs never mix cards.
            _list.Children.Clear();
            if (_storeTab) { RenderStore(); return; }
            RenderInstalled();
        }

        void RenderInstalled()
        {
            var shown = Filter(Store.List()).ToList();
            if (shown.Count == 0)
            {
                // Tells "nothing installed" apart from "installed, but the search matched
                // nothing".
                _list.Children.Add(Empty(Store.List().Count == 0
                    ? "还没有安装任何插件。\n到「商店」页一键安装，或点右下角「安装插件包…」选择 .thlp 文件。"
                    : "没有匹配的插件。"));
                return;
            }
            foreach (var p in shown)
            {
                var runBtn = MakeButton("运行", true);
                runBtn.IsEnabled = p.Enabled;
                // Each foreach iteration has its own p, so every card's handlers act on their own
                // plugin.
                runBtn.Click += (_, _) => Run(p);
                var state = MakeButton(p.Enabled ? "停用" : "启用", false);
                state.Click += (_, _) =>
                {
                    // p is the state from before the toggle, so the message's wording reflects the
                    // new state: an enabled plugin reports "已停用". Render then rebuilds from a
                    // fresh Store.List().
                    Store.SetEnabled(p.Manifest.Id, !p.Enabled);
                    Flash("已" + (p.Enabled ? "停用" : "启用") + "「" + p.Manifest.Name + "」。功能区按钮在重启 Revit 后更新。");
                    Render();
                };
                var del = MakeButton("卸载", false);
                del.Click += (_, _) =>
                {
                    // Any answer other than Yes cancels the uninstall.
                    if (MessageBox.Show($"确定卸载「{p.Manifest.Name}」？", "天河落",
                        MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    try { Store.Uninstall(p.Manifest.Id); Flash("已卸载「" + p.Manifest.Name + "」"); }
                    catch (System.Exception ex) { Flash("卸载失败：" + ex.Message); }
                    Render();
                };
                // When a newer catalog version exists, its update button is placed before run,
                // enable and uninstall.
                var update = UpdateFor(p);
                var btns = new List<Button>();
                if (update != null)
                {
                    var upd = MakeButton("更新到 v" + update.Version, true);
                    upd.Click += async (_, _) => await UpdateOneAsync(update, upd);
                    btns.Add(upd);
                }
                btns.AddRange(new[] { runBtn, state, del });
                // For example, installed 1.2 with 1.3 in the catalog shows "v1.2 → v1.3".
                var verText = update != null ? $"v{p.Manifest.Version} → v{update.Version}" : $"v{p.Manifest.Version}";
                _list.Children.Add(Row(Icons.ForPlugin(p, 96),
                    p.Manifest.Name, verText, p.Manifest.Description, p.Manifest.Category, p.Enabled, btns.ToArray()));
            }
        }

        void RenderStore()
        {
            // The catalog has not loaded yet.
            if (_catalog == null) { _list.Children.Add(Empty("正在连接商店…")); return; }
            // Maps installed id to version for button labeling; ToDictionary throws if two
            // installs share an id.
            var installed = Store.List().ToDictionary(i => i.Manifest.Id, i => i.Manifest.Version);
            var q = _search.Text.Trim();
            // The store search covers Name, Id and Summary only, not Category as on the installed
            // tab.
            var shown = _catalog.Where(c => q.Length == 0 ||
                (c.Name + c.Id + c.Summary).Contains(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (shown.Count == 0) { _list.Children.Add(Empty(_catalog.Count == 0 ? "商店里暂时没有可安装的插件。" : "没有匹配的插件。")); return; }

            foreach (var c in shown)
            {
                var label = "安装"; var primary = true; var enabled = true;
                // Not installed gives a primary "安装" button; installed with an older version gives
                // a primary update button; installed at the same or a higher version gives a
                // disabled "已是最新".
                if (installed.TryGetValue(c.Id, out var have))
                {
                    if (Store.IsNewer(c.Version, have)) label = "更新到 v" + c.Version;
                    else { label = "已是最新"; primary = false; enabled = false; }
                }
                var btn = MakeButton(label, primary);
                btn.IsEnabled = enabled;
                btn.Click += async (_, _) =>
                {
                    // The community warning appears only on a fresh install; updates go through
                    // without it because their label differs.
                    if (c.IsCommunity && label == "安装")
                    {
                        var warn = "「" + c.Name + "」是社区投稿的插件（作者：" + (string.IsNullOrWhiteSpace(c.Author) ? "未署名" : c.Author) + "）。\n\n" +
                                   "它经过维护者审核源码，但插件会以你的 Windows 账号权限运行。确认来源可信再安装。\n\n继续安装吗？";
                        if (MessageBox.Show(warn, "社区插件", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    }
                    btn.IsEnabled = false; Flash("正在下载「" + c.Name + "」…");
                    // The Render that follows rebuilds the list on success or failure, replacing
                    // the button that was disabled here.
                    try { var pkg = await Store.InstallFromCatalogAsync(c); Flash($"已安装「{pkg.Name}」v{pkg.Version}，现在就能用，无需重启。"); }
                    catch (System.Exception ex) { Flash("安装失败：" + Store.Describe(ex)); }
                    Render();
                };
                // The count suffix appears only for positive counts: 42 becomes "  ·  ⬇ 42", while
                // a missing id or 0 adds nothing.
                long dl; string dlText = _counts.TryGetValue(c.Id, out dl) && dl > 0 ? $"  ·  ⬇ {dl}" : "";
                _list.Children.Add(Row(
                    Icons.Generate(new Manifest { Name = c.Name, Category = c.Category, Glyph = c.Glyph, Color = c.Color }, 96),
                    c.Name, "v" + c.Version + dlText, c.Summary, c.Category, true, btn));
            }
        }

        async Task LoadCatalogAsync()
        {
            Flash("正在读取商店…");
            // On failure the catalog becomes an empty list, so the store stops showing
            // "connecting".
            try { _catalog = await Store.FetchCatalogAsync(); Flash("商店已更新，共 " + _catalog.Count + " 个可安装插件。"); }
            catch (System.Exception ex) { _catalog = new List<CatalogItem>(); Flash("连接商店失败：" + Store.Describe(ex)); }
            if (_storeTab) Render();
        }

        /// <summary>已安装里，商店上有更新版本的。</summary>
        List<CatalogItem> PluginUpdates()
        {
            // Empty while the catalog is unknown; otherwise it holds one catalog entry for each
            // installed plugin with a newer version.
            var result = new List<CatalogItem>();
            if (_catalog == null) return result;
            foreach (var p in Store.List())
            {
                var u = UpdateFor(p);
                if (u != null) result.Add(u);
            }
            return result;
        }

        /// <summary>
        /// Returns the first catalog entry with the same id and a strictly newer version, or null
        /// when there is none or the catalog has not loaded.
        /// </summary>
        CatalogItem UpdateFor(Installed p) => _catalog?.FirstOrDefault(
            c => c.Id == p.Manifest.Id && Store.IsNewer(c.Version, p.Manifest.Version));

        /// <summary>检查宿主更新 + 插件更新。silent 时不显示「正在检查更新」提示。</summary>
        async Task CheckAllAsync(bool silent)
        {
            // A call during a running check returns at once, so a check requested meanwhile is
            // simply dropped, not queued.
            if (_busy) return;
            _busy = true; _checkBtn.IsEnabled = false;
            try
            {
                if (!silent) Flash("正在检查更新…");
                // Both lookups run at the same time on the thread pool. Each returns null on
                // success or an error description, so one failing does not hide the other's
                // result.
                var catTask = Task.Run(async () =>
                {
                    // Download counts are fetched only after the catalog succeeds; a count failure
                    // is reported as a catalog error.
                    try { _catalog = await Store.FetchCatalogAsync(); _counts = await Store.FetchDownloadCountsAsync(); return null; }
                    catch (System.Exception ex) { return Store.Describe(ex); }
                });
                var hostTask = Task.Run(async () =>
                {
                    try { _hostRelease = await HostUpdater.CheckAsync(); return null; }
                    catch (System.Exception ex) { return Store.Describe(ex); }
                });
                string catErr = await catTask;
                string hostErr = await hostTask;
                UpdateBanner();
                Render();
                int updates = PluginUpdates().Count;
                bool hostNew = _hostRelease != null && HostUpdater.IsNewer(_hostRelease.Version);
                // Message choice: both failed gives the connection error; nothing new gives one of
                // three "up to date" texts, depending on which side failed; otherwise it lists
                // what is new. For example, a newer host plus 2 plugin updates shows "宿主有新版本；2
                // 个插件可更新。".
                if (catErr != null && hostErr != null)
                    Flash("检查更新失败（无法连接网站）：" + catErr);
                else if (updates == 0 && !hostNew)
                    Flash(catErr != null ? $"宿主已是最新 v{HostUpdater.Current}；插件检查更新失败：{catErr}"
                        : hostErr != null ? "插件无可用更新；宿主检查更新失败：" + hostErr
                        : $"已是最新：宿主 v{HostUpdater.Current}，插件无可用更新。");
                else
                    Flash((hostNew ? "宿主有新版本；" : "") + (updates > 0 ? $"{updates} 个插件可更新。" : ""));
            }
            finally { _busy = false; _checkBtn.IsEnabled = true; }
        }

        void UpdateBanner()
        {
            // An already-staged download takes priority, and the banner then offers no download
            // button.
            var pend = HostUpdater.Pending();
            if (pend != null)
            {
                _bannerText.Text = $"宿主更新 v{pend.Version} 已下载，关闭 Revit 后会自动安装（当前 v{HostUpdater.Current}）。";
                _bannerBtn.Visibility = Visibility.Collapsed;
                _banner.Visibility = Visibility.Visible;
            }
            else if (_hostRelease != null && HostUpdater.IsNewer(_hostRelease.Version))
            {
                // Notes are added, after a full-width space, only when they are not blank.
                var notes = string.IsNullOrWhiteSpace(_hostRelease.Notes) ? "" : "　" + _hostRelease.Notes;
                _bannerText.Text = $"宿主有新版本 v{_hostRelease.Version}（当前 v{HostUpdater.Current}）。{notes}";
                _bannerBtn.Visibility = Visibility.Visible;
                _bannerBtn.IsEnabled = true;
                _banner.Visibility = Visibility.Visible;
            }
            else _banner.Visibility = Visibility.Collapsed;
        }

        async Task StageHostAsync()
        {
            // Nothing to download before a successful host check.
            if (_hostRelease == null) return;
            _bannerBtn.IsEnabled = false;
            // Flash is passed as the progress callback, so staging progress appears in the status
            // line.
            try { await HostUpdater.DownloadAndStageAsync(_hostRelease, Flash); }
            catch (System.Exception ex) { Flash("宿主更新失败：" + Store.Describe(ex)); }
            // Refreshes the banner afterwards: a successful stage switches it to the "downloaded"
            // message, and otherwise the button comes back enabled.
            UpdateBanner();
        }

        async Task UpdateOneAsync(CatalogItem c, Button btn)
        {
            // The Render at the end rebuilds the list, so the disabled button is replaced whatever
            // the outcome.
            btn.IsEnabled = false; Flash("正在更新「" + c.Name + "」…");
            try { var pkg = await Store.InstallFromCatalogAsync(c); Flash($"已更新「{pkg.Name}」到 v{pkg.Version}，现在就能用，无需重启。"); }
            catch (System.Exception ex) { Flash("更新失败：" + Store.Describe(ex)); }
            Render();
        }

        async Task UpdateAllAsync()
        {
            // The update list is captured once, so the loop works on a fixed set even as installs
            // change the store.
            var todo = PluginUpdates();
            int ok = 0; var failed = new List<string>();
            _updateAll.IsEnabled = false;
            foreach (var c in todo)
            {
                // The counter counts finished attempts, both successes and failures: with 3
                // updates, one succeeded and one failed, it shows "3/3".
                Flash($"正在更新 {ok + failed.Count + 1}/{todo.Count}：{c.Name}…");
                // Updates run one after another, and a failure is recorded without stopping the
                // rest.
                try { await Store.InstallFromCatalogAsync(c); ok++; }
                catch (System.Exception ex) { failed.Add(c.Name + "（" + Store.Describe(ex) + "）"); }
            }
            _updateAll.IsEnabled = true;
            Flash(failed.Count == 0 ? $"已更新 {ok} 个插件，无需重启。"
                : $"已更新 {ok} 个，{failed.Count} 个失败：" + string.Join("；", failed));
            Render();
        }

        /// <summary>
        /// Setting RunTarget before Close is what tells the caller which plugin to run.
        /// </summary>
        void Run(Installed p) { RunTarget = p; Close(); }

        void InstallFromFile()
        {
            var dlg = new OpenFileDialog { Filter = "天河落插件包 (*.thlp)|*.thlp|所有文件|*.*", Title = "选择插件包" };
            // ShowDialog returns a nullable bool; a cancel or a null result leaves without
            // installing.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var m = Store.InstallPackage(dlg.FileName);
                Flash($"已安装「{m.Name}」v{m.Version}，现在就能用，无需重启。");
            }
            catch (System.Exception ex) { Flash("安装失败：" + ex.Message); }
            // Always returns to the installed tab so the new install, or the unchanged list after
            // a failure, is visible.
            _storeTab = false; Render();
        }

        void Flash(string text) => _status.Text = text;

        void StyleTab(Button b, string text)
        {
            b.Content = text; b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0);
            b.Padding = new Thickness(12, 6, 12, 6); b.FontSize = 14; b.Cursor = Cursors.Hand; b.Margin = new Thickness(0, 0, 4, 0);
            // Tabs get a smaller corner radius than action buttons; color, not background, marks
            // the active tab.
            b.Template = FlatTemplate(6);
        }

        static Button MakeButton(string text, bool primary)
        {
            var b = new Button
            {
                Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0),
                FontSize = 13, Cursor = Cursors.Hand,
                Foreground = primary ? Brushes.White : Fg,
                Background = primary ? Blue : B("#1C1C24"),
                BorderBrush = primary ? Blue : Line, BorderThickness = new Thickness(1),
            };
            // Replacing the template drops the default button chrome and its hover and focus
            // visuals.
            b.Template = FlatTemplate(8);
            return b;
        }

        /// <summary>无边框无聚焦框的简洁按钮模板（WPF 默认按钮自带条纹高光，挡字）。</summary>
        static ControlTemplate FlatTemplate(double radius = 6)
        {
            // The Border takes its background, border brush, thickness and padding from the button
            // through TemplatedParent bindings, so settings on each button still apply.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetBinding(Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty,
                new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty,
                new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty,
                new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            // Content is centered inside the rounded border.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // With no pressed or hover triggers, the only visual state change is the reduced
            // opacity while disabled.
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(disabled);
            return t;
        }

        /// <summary>
        /// Placeholder message shown in place of the list when it is empty or still loading.
        /// </summary>
        static UIElement Empty(string text) => new TextBlock
        {
            Text = text, Foreground = Mute, FontSize = 14, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 60, 0, 0), TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Builds one card: an icon column and a button column sized to their content, with name,
        /// version, category and description in a star column that takes the remaining width.
        /// </summary>
        static UIElement Row(ImageSource icon, string name, string ver, string desc, string cat, bool enabled, params Button[] buttons)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Disabled plugins get dimmed text and icon plus a "已停用" tag, but their buttons keep
            // full opacity so they can still be re-enabled or uninstalled.
            var left = new StackPanel(); left.Opacity = enabled ? 1 : 0.5;
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Fg });
            nameRow.Children.Add(new TextBlock { Text = ver, FontSize = 12, Foreground = Mute, Margin = new Thickness(8, 4, 0, 0) });
            // The category pill is added only when a category is given.
            if (!string.IsNullOrWhiteSpace(cat))
                nameRow.Children.Add(new Border
                {
                    Margin = new Thickness(8, 1, 0, 0), Padding = new Thickness(8, 1, 8, 1),
                    CornerRadius = new CornerRadius(10), BorderBrush = Line, BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = cat, FontSize = 11, Foreground = Mute }
                });
            if (!enabled)
                nameRow.Children.Add(new TextBlock { Text = "已停用", FontSize = 11, Foreground = Warn, Margin = new Thickness(8, 3, 0, 0) });
            left.Children.Add(nameRow);
            left.Children.Add(new TextBlock { Text = desc, Foreground = Mute, FontSize = 13, Margin = new Thickness(0, 4, 12, 0), TextWrapping = TextWrapping.Wrap });

            var iconImg = new Image
            {
                Source = icon, Width = 44, Height = 44, Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = enabled ? 1 : 0.45
            };
            RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
            Grid.SetColumn(iconImg, 0);

            Grid.SetColumn(left, 1);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var b in buttons) right.Children.Add(b);
            Grid.SetColumn(right, 2);

            grid.Children.Add(iconImg);
            grid.Children.Add(left);
            grid.Children.Add(right);
            // Cards stack vertically in _list with an 8-pixel gap below each.
            return new Border
            {
                Background = Card, BorderBrush = Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8), Child = grid
            };
        }
    }
}
