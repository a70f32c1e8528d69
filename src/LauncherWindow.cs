/*
 * Builds and runs a plugin-center window in code, with no XAML: a search box, an update banner,
 * two tabs, a scrolling list of cards and a bottom status bar. Every view change goes through
 * Render, which clears the list and rebuilds it from Store.List() on the installed tab or from the
 * cached catalog on the store tab. The catalog, download counts and latest host release are
 * fetched when the window loads and on request, and the update counts, banner and per-row update
 * buttons are all worked out from that cached state. Running a plugin does not run it here: it
 * stores the choice in RunTarget and closes the window for the caller to act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// Revit-style plugin center: one search-as-you-type box, a list of every
    /// installed plugin, and a Store tab that loads the official catalog.
    /// Running a plugin closes this window and hands it back through RunTarget.
    /// </summary>
    public sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Parses a "#RRGGBB" string through BrushConverter; the static brushes below are built
        /// once and shared by every window and every row.
        /// </summary>
        static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);
        static readonly Brush Bg = B("#0B0B0E");        // pure graphite (charcoal mockup)
        static readonly Brush Card = B("#14141A");
        static readonly Brush Line = B("#26262F");
        static readonly Brush Fg = B("#F2F4F7");        // near-white
        static readonly Brush Mute = B("#8E96A3");
        static readonly Brush Blue = B("#3B9BFF");      // GALRANO readable blue
        static readonly Brush Ok = B("#3DDC97");
        static readonly Brush Warn = B("#FFC531");

        readonly TextBox _search = new TextBox();
        readonly StackPanel _list = new StackPanel();
        readonly TextBlock _status = new TextBlock();
        readonly Button _tabInstalled = new Button();
        readonly Button _tabStore = new Button();
        /// <summary>
        /// Selects which list Render draws: false for installed plugins, true for the store
        /// catalog.
        /// </summary>
        bool _storeTab;
        /// <summary>
        /// Null means no catalog has been fetched yet and the store shows a connecting message; an
        /// empty list means the fetch failed or the catalog has no entries.
        /// </summary>
        List<CatalogItem> _catalog;
        /// <summary>
        /// Download counts keyed by catalog id; a missing id reads as zero and the count is then
        /// hidden from the store row.
        /// </summary>
        Dictionary<string, long> _counts = new Dictionary<string, long>();

        /// <summary>
        /// Set only by Run just before Close; it stays null when the window is closed any other
        /// way, such as with Escape or the title bar.
        /// </summary>
        public Installed RunTarget { get; private set; }

        public LauncherWindow()
        {
            Title = "eldaria · 插件中心";
            Width = 760; Height = 600;
            MinWidth = 560; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Bg;
            Foreground = Fg;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            // Docked children take space in the order they are added (search, banner, tabs at the
            // top, then the bottom bar), and the last child, the scroll viewer, fills what is
            // left.
            var root = new DockPanel { Margin = new Thickness(0) };

            // Search box — the whole point, center stage.
            var searchWrap = new Border { Padding = new Thickness(20, 16, 20, 12), BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            _search.FontSize = 18;
            _search.Background = Brushes.Transparent;
            _search.Foreground = Fg;
            _search.CaretBrush = Blue;
            _search.BorderThickness = new Thickness(0);
            _search.Padding = new Thickness(2, 6, 2, 6);
            // Every keystroke rebuilds the visible list, so filtering applies to whichever tab is
            // showing.
            _search.TextChanged += (_, _) => Render();
            _search.KeyDown += (_, e) =>
            {
                // Return runs the first enabled plugin matching the query on the installed tab; on
                // the store tab it does nothing, and disabled matches are skipped rather than run.
                if (e.Key == Key.Return && !_storeTab)
                {
                    var hit = Filter(Store.List()).FirstOrDefault(p => p.Enabled);
                    if (hit != null) Run(hit);
                }
            };
            // Placeholder sits in the same grid cell as the text box; IsHitTestVisible false lets
            // clicks pass through to the box underneath.
            var placeholder = new TextBlock
            {
                Text = "搜索插件…",
                Foreground = B("#5D5D69"),
                FontSize = 18,
                IsHitTestVisible = false,
                Margin = new Thickness(8, 6, 0, 0)
            };
            // A second TextChanged handler, so the placeholder shows only while the box is empty,
            // including after the user deletes everything typed.
            _search.TextChanged += (_, _) =>
                placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var brand = new Image
            {
                Source = Icons.Logo(64),
                Width = 30, Height = 30,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(brand, BitmapScalingMode.HighQuality);

            // Both children share the single cell, which is what overlays the placeholder on the
            // text box.
            var searchGrid = new Grid { Children = { _search, placeholder } };
            var searchRow = new DockPanel();
            DockPanel.SetDock(brand, Dock.Left);
            searchRow.Children.Add(brand);
            // Added last and left undocked, so the search grid fills the row to the right of the
            // logo.
            searchRow.Children.Add(searchGrid);
            searchWrap.Child = searchRow;
            DockPanel.SetDock(searchWrap, Dock.Top);
            root.Children.Add(searchWrap);

            // Update banner — hidden until a newer host version is found.
            _banner.Background = B("#10263A");
            _banner.BorderBrush = B("#1F4A73");
            _banner.BorderThickness = new Thickness(0, 0, 0, 1);
            _banner.Padding = new Thickness(20, 9, 20, 9);
            // Starts collapsed; UpdateBanner alone decides when it appears and which text and
            // button it shows.
            _banner.Visibility = Visibility.Collapsed;
            var bannerRow = new DockPanel();
            // The dock must be set before the children are added; the button takes the right edge
            // and the wrapping text fills the rest.
            DockPanel.SetDock(_bannerBtn, Dock.Right);
            _bannerText.Foreground = B("#BFE0FF");
            _bannerText.VerticalAlignment = VerticalAlignment.Center;
            _bannerText.TextWrapping = TextWrapping.Wrap;
            _bannerText.FontSize = 13;
            // The download button stays enabled or disabled according to UpdateBanner and
            // StageHostAsync, which also switch it off while a download runs.
            _bannerBtn.Click += async (_, _) => await StageHostAsync();
            bannerRow.Children.Add(_bannerBtn);
            bannerRow.Children.Add(_bannerText);
            _banner.Child = bannerRow;
            DockPanel.SetDock(_banner, Dock.Top);
            root.Children.Add(_banner);

            // Tabs.
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 10, 20, 0) };
            StyleTab(_tabInstalled, "已安装");
            StyleTab(_tabStore, "商店");
            // Switching back to the installed tab needs no fetch because it reads local plugin
            // state only.
            _tabInstalled.Click += (_, _) => { _storeTab = false; Render(); };
            // Render runs first so the tab shows at once, with the connecting message while
            // _catalog is null; the catalog is then fetched again on every click of this tab.
            _tabStore.Click += async (_, _) => { _storeTab = true; Render(); await LoadCatalogAsync(); };
            tabs.Children.Add(_tabInstalled);
            tabs.Children.Add(_tabStore);

            var siteLink = new TextBlock
            {
                Text = "官网 gartafen.com",
                Foreground = Blue,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 12, 20, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "单击打开官网；右键复制地址（分享插件时把这个地址发给别人）"
            };
            siteLink.MouseLeftButtonUp += (_, _) =>
            {
                // UseShellExecute makes the shell open the address in the default browser; any
                // failure is only reported in the status bar.
                try { Process.Start(new ProcessStartInfo("https://gartafen.com") { UseShellExecute = true }); }
                catch (Exception ex) { Flash("打开官网失败：" + ex.Message); }
            };
            // Right-click copies the address so it can be shared without
            // selecting the text by hand.
            siteLink.MouseRightButtonUp += (_, _) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that is
                // only reported in the status bar.
                try { Clipboard.SetText("https://gartafen.com"); Flash("已复制官网地址：https://gartafen.com"); }
                catch (Exception ex) { Flash("复制官网地址失败：" + ex.Message); }
            };

            // The link is docked right before the tab strip is added, so the tabs fill the left
            // side of the row.
            var tabRow = new DockPanel();
            DockPanel.SetDock(siteLink, Dock.Right);
            tabRow.Children.Add(siteLink);
            tabRow.Children.Add(tabs);
            DockPanel.SetDock(tabRow, Dock.Top);
            root.Children.Add(tabRow);

            // Bottom bar: status + install from file.
            var bottom = new Border { Padding = new Thickness(20, 10, 20, 10), BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            var bottomRow = new DockPanel();
            var installBtn = MakeButton("安装插件包…", false);
            installBtn.Click += (_, _) => InstallFromFile();
            // Right-docked children stack inward in the order added: the install button sits at
            // the far right, then Update all, then Check updates, and the status text fills the
            // rest.
            DockPanel.SetDock(installBtn, Dock.Right);
            _checkBtn.Click += async (_, _) => await CheckAllAsync(silent: false);
            _updateAll.Visibility = Visibility.Collapsed;
            _updateAll.Click += async (_, _) => await UpdateAllAsync();
            DockPanel.SetDock(_updateAll, Dock.Right);
            DockPanel.SetDock(_checkBtn, Dock.Right);
            _status.Foreground = Mute;
            _status.VerticalAlignment = VerticalAlignment.Center;
            // Long messages, such as the list of failed updates, are cut with an ellipsis instead
            // of widening the bar.
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            bottomRow.Children.Add(installBtn);
            bottomRow.Children.Add(_updateAll);
            bottomRow.Children.Add(_checkBtn);
            bottomRow.Children.Add(_status);
            bottom.Child = bottomRow;
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Scrollable plugin list.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _list,
                Padding = new Thickness(12, 8, 12, 8)
            };
            // Added last so it is the fill child of the root DockPanel.
            root.Children.Add(scroll);

            Content = root;
            // Escape closes from anywhere in the window without setting RunTarget.
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
            Loaded += (_, _) =>
            {
                // The first Render happens before any catalog is loaded, so the installed list
                // shows no update buttons until a check finishes.
                _search.Focus();
                Render();
                UpdateBanner();
                Flash(string.Format("eldaria v{0}　·　正在检查更新…", HostUpdater.Current));
                // The task is not awaited, so Loaded returns at once; silent only skips the
                // opening "checking" message, and the result summary still replaces the status
                // text.
                CheckAllAsync(silent: true); // every open checks, quietly
            };
        }

        /// <summary>
        /// An empty or all-space query returns the source as it is; otherwise a plugin matches when
        /// the query appears, ignoring case, in the joined name, id, description and category.
        /// </summary>
        IEnumerable<Installed> Filter(IEnumerable<Installed> src)
        {
            var q = _search.Text.Trim();
            return q.Length == 0
                ? src
                : src.Where(p => StringCompat.Contains(p.Manifest.Name + p.Manifest.Id + p.Manifest.Description + p.Manifest.Category,
                    q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The tab labels and the Update all button are refreshed on every render because the
        /// update count changes after checks, installs and uninstalls.
        /// </summary>
        void Render()
        {
            // Tab labels first, with the number of available updates.
            _tabInstalled.Foreground = _storeTab ? Mute : Fg;
            _tabStore.Foreground = _storeTab ? Fg : Mute;
            // Zero until a catalog has been loaded, since PluginUpdates returns an empty list
            // while _catalog is null.
            var updates = PluginUpdates().Count;
            _tabInstalled.Content = updates > 0 ? string.Format("已安装 · {0} 个可更新", updates) : "已安装";
            _updateAll.Visibility = updates > 0 ? Visibility.Visible : Visibility.Collapsed;
            _updateAll.Content = string.Format("全部更新 ({0})", updates);

            // The list is rebuilt from scratch each time, so row buttons never keep stale captured
            // state past one render.
            _list.Children.Clear();
            if (_storeTab) { RenderStore(); return; }
            RenderInstalled();
        }

        /// <summary>
        /// Draws one card per matching installed plugin, with an update button first when the
        /// catalog has a newer version, then Run, Enable/Disable and Uninstall.
        /// </summary>
        void RenderInstalled()
        {
            var items = Filter(Store.List()).ToList();
            if (items.Count == 0)
            {
                // Tells "nothing installed" apart from "nothing matches the query" by checking the
                // unfiltered list.
                _list.Children.Add(Empty(
                    Store.List().Count == 0
                        ? "还没有安装任何插件。\n到「商店」页一键安装，或点右下角「安装插件包…」选择 .thlp 文件。"
                        : "没有匹配的插件。"));
                return;
            }
            foreach (var p in items)
            {
                var runBtn = MakeButton("运行", true);
                // Disabled plugins keep their row but cannot be run, which matches the Return-key
                // rule in the search box.
                runBtn.IsEnabled = p.Enabled;
                runBtn.Click += (_, _) => Run(p);
                var toggle = MakeButton(p.Enabled ? "停用" : "启用", false);
                toggle.Click += (_, _) =>
                {
                    // p.Enabled still holds the old value here, so passing its negation flips the
                    // state; for example, an enabled plugin is written as disabled.
                    Store.SetEnabled(p.Manifest.Id, !p.Enabled);
                    // Because p is the pre-toggle snapshot, an enabled plugin produces the
                    // "disabled" message and the reverse.
                    Flash("已" + (p.Enabled ? "停用" : "启用") + "「" + p.Manifest.Name + "」。功能区按钮在重启 Revit 后更新。");
                    Render();
                };
                var remove = MakeButton("卸载", false);
                remove.Click += (_, _) =>
                {
                    // Uninstall needs an explicit Yes; any other answer leaves the plugin and list
                    // untouched.
                    if (System.Windows.MessageBox.Show("确定卸载「" + p.Manifest.Name + "」？", "eldaria", MessageBoxButton.YesNo)
                        != MessageBoxResult.Yes) return;
                    // A failed uninstall is reported and the list is still redrawn, so the row
                    // reflects whatever state Store now holds.
                    try { Store.Uninstall(p.Manifest.Id); Flash("已卸载「" + p.Manifest.Name + "」"); }
                    catch (Exception ex) { Flash("卸载失败：" + ex.Message); }
                    Render();
                };
                // Null when the catalog is not loaded or has no newer version with this plugin's
                // id.
                var update = UpdateFor(p);
                var btns = new List<Button>();
                if (update != null)
                {
                    var upBtn = MakeButton("更新到 v" + update.Version, true);
                    upBtn.Click += async (_, _) => await UpdateOneAsync(update, upBtn);
                    btns.Add(upBtn);
                }
                btns.AddRange(new[] { runBtn, toggle, remove });
                // With an update the version reads as a transition, for example installed 1.2 and
                // catalog 1.3 give "v1.2 → v1.3".
                var ver = update != null ? "v" + p.Manifest.Version + " → v" + update.Version : "v" + p.Manifest.Version;
                _list.Children.Add(Row(Icons.ForPlugin(p, 96), p.Manifest.Name, ver,
                    p.Manifest.Description, p.Manifest.Category, p.Enabled, btns.ToArray()));
            }
        }

        /// <summary>
        /// Draws catalog entries filtered by name, id and summary, each with one action button
        /// chosen by comparing against the installed version.
        /// </summary>
        void RenderStore()
        {
            if (_catalog == null)
            {
                _list.Children.Add(Empty("正在连接商店…"));
                return;
            }
            // Maps installed plugin id to its installed version so each catalog entry can be
            // classified with one lookup.
            var installed = Store.List().ToDictionary(i => i.Manifest.Id, i => i.Manifest.Version);
            var q = _search.Text.Trim();
            var items = _catalog.Where(c => q.Length == 0
                || StringCompat.Contains(c.Name + c.Id + c.Summary, q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (items.Count == 0)
            {
                _list.Children.Add(Empty(_catalog.Count == 0 ? "商店里暂时没有可安装的插件。" : "没有匹配的插件。"));
                return;
            }
            foreach (var c in items)
            {
                // Three cases: not installed gives "install"; installed but older gives "update to
                // vX"; otherwise a greyed, disabled "up to date" button.
                string label; bool enabled = true; bool primary = true;
                if (!installed.TryGetValue(c.Id, out var local)) label = "安装";
                else if (Store.IsNewer(c.Version, local)) label = "更新到 v" + c.Version;
                else { label = "已是最新"; enabled = false; primary = false; }
                var btn = MakeButton(label, primary);
                btn.IsEnabled = enabled;
                btn.Click += async (_, _) =>
                {
                    // The catalog marks which entries are community submissions.
                    // Confirm once on first install — they pass maintainer
                    // review, but they run with the user's own permissions.
                    if (c.IsCommunity && label == "安装")
                    {
                        // Shown only for a first install of a community entry; updates of an
                        // already installed community plugin skip the prompt.
                        var go = System.Windows.MessageBox.Show(
                            "「" + c.Name + "」是社区投稿的插件（作者：" +
                            (string.IsNullOrWhiteSpace(c.Author) ? "未署名" : c.Author) + "）。\n\n" +
                            "它经过维护者审核源码，但插件会以你的 Windows 账号权限运行。" +
                            "确认来源可信再安装。\n\n继续安装吗？",
                            "社区插件", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (go != MessageBoxResult.Yes) return;
                    }
                    // Disabled before the download starts so repeated clicks cannot launch a
                    // second install of the same entry.
                    btn.IsEnabled = false;
                    Flash("正在下载「" + c.Name + "」…");
                    try
                    {
                        // Store.Describe turns the exception into the text shown on failure;
                        // either way Render then redraws the row with its new label.
                        var m = await Store.InstallFromCatalogAsync(c);
                        Flash("已安装「" + m.Name + "」v" + m.Version + "，现在就能用，无需重启。");
                    }
                    catch (Exception ex) { Flash("安装失败：" + Store.Describe(ex)); }
                    Render();
                };
                // TryGetValue leaves installs at zero when the id is missing, which hides the
                // download count.
                _counts.TryGetValue(c.Id, out var installs);
                // Catalog entries have no local files yet, so the icon is generated from a
                // temporary Manifest holding only name, category, glyph and colour.
                _list.Children.Add(Row(
                    Icons.Generate(new Manifest { Name = c.Name, Category = c.Category, Glyph = c.Glyph, Color = c.Color }, 96),
                    c.Name, "v" + c.Version + (installs > 0 ? string.Format("  ·  ⬇ {0}", installs) : ""),
                    c.Summary, c.Category, true, btn));
            }
        }

        /// <summary>
        /// On failure the catalog becomes an empty list rather than staying null, so the store
        /// shows "nothing to install" instead of waiting forever.
        /// </summary>
        async Task LoadCatalogAsync()
        {
            Flash("正在读取商店…");
            try
            {
                _catalog = await Store.FetchCatalogAsync();
                Flash("商店已更新，共 " + _catalog.Count + " 个可安装插件。");
            }
            catch (Exception ex)
            {
                _catalog = new List<CatalogItem>();
                Flash("连接商店失败：" + Store.Describe(ex));
            }
            // Redraws only if the user is still on the store tab; the installed tab picks up new
            // update counts at its next render.
            if (_storeTab) Render();
        }

        /// <summary>Installed plugins that have a newer catalog version.</summary>
        List<CatalogItem> PluginUpdates()
        {
            var list = new List<CatalogItem>();
            // No catalog means no known updates, so the count is zero rather than an error.
            if (_catalog == null) return list;
            foreach (var p in Store.List())
            {
                var c = UpdateFor(p);
                if (c != null) list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Matches by exact id and picks the first catalog entry whose version Store.IsNewer
        /// reports as newer than the installed one.
        /// </summary>
        CatalogItem UpdateFor(Installed p)
        {
            return _catalog?.FirstOrDefault(c =>
                c.Id == p.Manifest.Id && Store.IsNewer(c.Version, p.Manifest.Version));
        }

        // ── Update checking & self-update ────────────────────────────────────
        readonly Border _banner = new Border();
        /// <summary>
        /// These fields are used in the constructor above; field initializers run before the
        /// constructor body, so they already exist there.
        /// </summary>
        readonly TextBlock _bannerText = new TextBlock();
        readonly Button _bannerBtn = MakeButton("下载更新", true);
        readonly Button _checkBtn = MakeButton("检查更新", false);
        readonly Button _updateAll = MakeButton("全部更新", true);
        /// <summary>
        /// Latest host release from the last successful check; null before any check and kept from
        /// an earlier check if a later one fails.
        /// </summary>
        HostRelease _hostRelease;
        /// <summary>
        /// Guards CheckAllAsync so a manual check cannot overlap the one started on load.
        /// </summary>
        bool _busy;

        /// <summary>Fetches the plugin catalog, download counts and the latest
        /// host release, then refreshes the banner, the list and the status.</summary>
        async Task CheckAllAsync(bool silent)
        {
            // A second call while one is running returns at once without any message.
            if (_busy) return;
            _busy = true;
            _checkBtn.IsEnabled = false;
            try
            {
                if (!silent) Flash("正在检查更新…");

                // Catalog (plugins) in parallel with the host release.
                var catTask = Task.Run(async () =>
                {
                    // The catalog and then the counts are fetched inside one task; a failure is
                    // returned as text instead of thrown, so the host check still completes.
                    try { _catalog = await Store.FetchCatalogAsync(); _counts = await Store.FetchDownloadCountsAsync(); return null; }
                    catch (Exception ex) { return Store.Describe(ex); }
                });
                var hostTask = Task.Run(async () =>
                {
                    try { _hostRelease = await HostUpdater.CheckAsync(); return null; }
                    catch (Exception ex) { return Store.Describe(ex); }
                });
                // Both tasks are already running, so awaiting them one after the other still lets
                // them overlap.
                var catErr = await catTask;
                var hostErr = await hostTask;

                // Banner and list are refreshed before the summary so the status text matches what
                // is on screen.
                UpdateBanner();
                Render();

                var have = PluginUpdates().Count;
                var hostNewer = _hostRelease != null && HostUpdater.IsNewer(_hostRelease.Version);
                // When both checks fail only the error is shown; when one fails, "up to date" names
                // only the check that succeeded and gives the other one's error.
                if (catErr != null && hostErr != null)
                    Flash("检查更新失败（无法连接网站）：" + catErr);
                else if (have == 0 && !hostNewer)
                    Flash(catErr != null ? string.Format("宿主已是最新 v{0}；插件检查更新失败：{1}", HostUpdater.Current, catErr)
                        : hostErr != null ? "插件无可用更新；宿主检查更新失败：" + hostErr
                        : string.Format("已是最新：宿主 v{0}，插件无可用更新。", HostUpdater.Current));
                else
                    Flash((hostNewer ? "宿主有新版本；" : "") + (have > 0 ? string.Format("{0} 个插件可更新。", have) : ""));
            }
            finally { _busy = false; _checkBtn.IsEnabled = true; }
        }

        /// <summary>
        /// A downloaded, staged host update takes priority over an available one, so after staging
        /// the banner stops offering the download.
        /// </summary>
        void UpdateBanner()
        {
            var staged = HostUpdater.Pending();
            if (staged != null)
            {
                _bannerText.Text = string.Format("宿主更新 v{0} 已下载，关闭 Revit 后会自动安装（当前 v{1}）。", staged.Version, HostUpdater.Current);
                _bannerBtn.Visibility = Visibility.Collapsed;
                _banner.Visibility = Visibility.Visible;
            }
            else if (_hostRelease != null && HostUpdater.IsNewer(_hostRelease.Version))
            {
                // Notes are appended after a full-width space only when the release has any.
                var notes = string.IsNullOrWhiteSpace(_hostRelease.Notes) ? "" : "　" + _hostRelease.Notes;
                _bannerText.Text = string.Format("宿主有新版本 v{0}（当前 v{1}）。{2}", _hostRelease.Version, HostUpdater.Current, notes);
                _bannerBtn.Visibility = Visibility.Visible;
                _bannerBtn.IsEnabled = true;
                _banner.Visibility = Visibility.Visible;
            }
            else
            {
                _banner.Visibility = Visibility.Collapsed;
            }
        }

        async Task StageHostAsync()
        {
            // Nothing to download until a check has returned a release.
            if (_hostRelease == null) return;
            _bannerBtn.IsEnabled = false;
            // Flash is passed as a delegate that takes a string; a failure is described in the
            // status bar and the banner is then re-evaluated.
            try { await HostUpdater.DownloadAndStageAsync(_hostRelease, Flash); }
            catch (Exception ex) { Flash("宿主更新失败：" + Store.Describe(ex)); }
            UpdateBanner();
        }

        /// <summary>
        /// Used by the per-row update button on the installed tab; the button stays disabled until
        /// Render replaces the row.
        /// </summary>
        async Task UpdateOneAsync(CatalogItem c, Button btn)
        {
            btn.IsEnabled = false;
            Flash("正在更新「" + c.Name + "」…");
            try
            {
                var m = await Store.InstallFromCatalogAsync(c);
                Flash("已更新「" + m.Name + "」到 v" + m.Version + "，现在就能用，无需重启。");
            }
            catch (Exception ex) { Flash("更新失败：" + Store.Describe(ex)); }
            Render();
        }

        /// <summary>
        /// The update list is taken once before the loop, so plugins changed meanwhile are not
        /// added; each item is installed in turn and one failure does not stop the rest.
        /// </summary>
        async Task UpdateAllAsync()
        {
            var todo = PluginUpdates();
            int ok = 0;
            var failed = new List<string>();
            _updateAll.IsEnabled = false;
            foreach (var c in todo)
            {
                // The position counts both successes and failures, so with three updates after one
                // success and one failure it reads 3/3.
                Flash(string.Format("正在更新 {0}/{1}：{2}…", ok + failed.Count + 1, todo.Count, c.Name));
                try { await Store.InstallFromCatalogAsync(c); ok++; }
                catch (Exception ex) { failed.Add(c.Name + "（" + Store.Describe(ex) + "）"); }
            }
            _updateAll.IsEnabled = true;
            // On any failure the message lists each failed plugin name with its reason, separated
            // by Chinese semicolons.
            Flash(failed.Count == 0
                ? string.Format("已更新 {0} 个插件，无需重启。", ok)
                : string.Format("已更新 {0} 个，{1} 个失败：", ok, failed.Count) + string.Join("；", failed));
            Render();
        }

        /// <summary>
        /// The window only records the choice; the plugin is started by whoever opened this window,
        /// after it closes.
        /// </summary>
        void Run(Installed p) { RunTarget = p; Close(); }

        void InstallFromFile()
        {
            // The filter offers .thlp packages first and any file as the fallback.
            var dlg = new OpenFileDialog { Filter = "天河落插件包 (*.thlp)|*.thlp|所有文件|*.*", Title = "选择插件包" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Installs from a local file without a network call; failure text uses the raw
                // exception message rather than Store.Describe.
                var m = Store.InstallPackage(dlg.FileName);
                Flash("已安装「" + m.Name + "」v" + m.Version + "，现在就能用，无需重启。");
            }
            catch (Exception ex) { Flash("安装失败：" + ex.Message); }
            // Switches to the installed tab so the newly installed plugin is visible after the
            // redraw.
            _storeTab = false;
            Render();
        }

        /// <summary>
        /// Single status line; each message replaces the previous one.
        /// </summary>
        void Flash(string text) => _status.Text = text;

        void StyleTab(Button b, string text)
        {
            b.Content = text;
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            b.Padding = new Thickness(12, 6, 12, 6);
            b.FontSize = 14;
            b.Cursor = Cursors.Hand;
            b.Margin = new Thickness(0, 0, 4, 0);
            // Tabs use the flat template with a smaller corner radius than action buttons; the
            // active tab is shown only by its foreground colour, set in Render.
            b.Template = FlatTemplate(6);
        }

        /// <summary>
        /// Primary buttons are solid blue with white text; secondary ones are dark with a line
        /// border; both use the flat template with radius 8.
        /// </summary>
        static Button MakeButton(string text, bool primary) => new Button
        {
            Content = text,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 13,
            Cursor = Cursors.Hand,
            Foreground = primary ? Brushes.White : Fg,
            Background = primary ? Blue : B("#1C1C24"),
            BorderBrush = primary ? Blue : Line,
            BorderThickness = new Thickness(1),
            Template = FlatTemplate(8)
        };

        /// <summary>
        /// Button template that honours CornerRadius and dims disabled buttons.
        /// </summary>
        static ControlTemplate FlatTemplate(double radius = 6)
        {
            // The template's root is a Border whose background, border and padding are bound to
            // the button, so the colours set in MakeButton and StyleTab show through.
            var f = new FrameworkElementFactory(typeof(Border));
            f.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            f.SetBinding(Border.BackgroundProperty, new Binding("Background")
            { RelativeSource = RelativeSource.TemplatedParent });
            f.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush")
            { RelativeSource = RelativeSource.TemplatedParent });
            f.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness")
            { RelativeSource = RelativeSource.TemplatedParent });
            f.SetBinding(Border.PaddingProperty, new Binding("Padding")
            { RelativeSource = RelativeSource.TemplatedParent });
            // Content is centred inside the rounded border.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            f.AppendChild(content);

            var t = new ControlTemplate(typeof(Button)) { VisualTree = f };
            // The only visual state is disabled, which dims the whole button to 45% opacity; there
            // is no hover or pressed look.
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(disabled);
            return t;
        }

        /// <summary>
        /// Centred, wrapped message used in place of rows when a list is empty or still loading.
        /// </summary>
        static UIElement Empty(string text) => new TextBlock
        {
            Text = text, Foreground = Mute, FontSize = 14,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 60, 0, 0), TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Builds one card: icon, name line with version, optional category tag and disabled tag,
        /// then description, with the buttons in a row at the right.
        /// </summary>
        static UIElement Row(ImageSource icon, string name, string ver, string desc, string cat, bool enabled, params Button[] buttons)
        {
            var grid = new Grid();
            // The middle column takes the remaining width, so long descriptions wrap while the
            // icon and buttons keep their natural size.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // icon
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A disabled plugin's text is drawn at half opacity; store rows always pass enabled as
            // true.
            var text = new StackPanel { Opacity = enabled ? 1 : 0.5 };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Fg });
            head.Children.Add(new TextBlock { Text = ver, FontSize = 12, Foreground = Mute, Margin = new Thickness(8, 4, 0, 0) });
            if (!string.IsNullOrWhiteSpace(cat))
            {
                var tag = new Border
                {
                    Margin = new Thickness(8, 1, 0, 0), Padding = new Thickness(8, 1, 8, 1),
                    CornerRadius = new CornerRadius(10), BorderBrush = Line, BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = cat, FontSize = 11, Foreground = Mute }
                };
                head.Children.Add(tag);
            }
            // Adds a visible "disabled" tag so the state is not shown by dimming alone.
            if (!enabled)
                head.Children.Add(new TextBlock { Text = "已停用", FontSize = 11, Foreground = Warn, Margin = new Thickness(8, 3, 0, 0) });
            text.Children.Add(head);
            text.Children.Add(new TextBlock { Text = desc, Foreground = Mute, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 12, 0) });

            // The icon is dimmed slightly more than the text for disabled plugins, and
            // high-quality scaling keeps the 96-pixel source sharp at 44 pixels.
            var ico = new Image { Source = icon, Width = 44, Height = 44, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, Opacity = enabled ? 1 : 0.45 };
            RenderOptions.SetBitmapScalingMode(ico, BitmapScalingMode.HighQuality);
            Grid.SetColumn(ico, 0);
            grid.Children.Add(ico);

            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            // Buttons keep the order given, so on installed rows an update button comes before
            // Run.
            var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var b in buttons) bar.Children.Add(b);
            Grid.SetColumn(bar, 2);
            grid.Children.Add(bar);

            // Each card is wrapped in a rounded border with a bottom margin that spaces the rows
            // in the list.
            return new Border
            {
                Background = Card, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 8), Child = grid
            };
        }
    }
}
