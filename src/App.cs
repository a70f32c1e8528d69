/*
 * Registers as a Revit external application that, at startup, builds a ribbon tab with a fixed
 * plugin-centre button and a second panel whose buttons follow the enabled installed plugins, each
 * bound to a numbered slot command. SyncRibbon matches the static slot-to-button map against
 * Store's plugin list and slot assignments; it runs at startup, after the plugin-centre window
 * closes, and when a slot button finds its plugin gone. A click goes through Launcher or
 * OpenLauncher to HotLoader, which loads a plugin DLL from its bytes with a per-run dependency
 * resolver, or hands Python plugins to PyRunner. Icons draws the logo, and draws badges for
 * plugins without an icon.png. Startup results go to a log under Store.Root, and shutdown asks
 * HostUpdater to launch a pending update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace GALRANO.Host
{
    /// <summary>
    /// Revit calls OnStartup once and OnShutdown on exit. The static fields below live for the
    /// whole session, so commands can call the static SyncRibbon later.
    /// </summary>
    public class App : IExternalApplication
    {
        const string TabName = "天河落";
        public const int MaxSlots = 12;
        /// <summary>
        /// Set in StartupCore before any button data is built, because every PushButtonData names
        /// this file as the assembly that holds its command class, and the resolver takes its
        /// directory from it.
        /// </summary>
        static string _asmPath = "";
        /// <summary>
        /// Stays null until StartupCore creates the installed-plugins panel, so SyncRibbon does
        /// nothing before then.
        /// </summary>
        static RibbonPanel _panel;
        /// <summary>
        /// A slot's button is created once and afterwards only relabelled, re-iconed, shown or
        /// hidden, so a slot reuses its button when a different plugin takes it.
        /// </summary>
        static readonly Dictionary<int, PushButton> _buttons = new Dictionary<int, PushButton>();

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // The success line is written only when StartupCore returns without throwing.
                var r = StartupCore(app);
                Log("启动成功 · Revit " + app.ControlledApplication.VersionNumber
                    + " (" + app.ControlledApplication.VersionBuild + ") · .NET " + Environment.Version
                    + " · 宿主 " + typeof(App).Assembly.GetName().Version);
                return r;
            }
            catch (Exception ex)
            {
                // The version is read through SafeVersion so that a throw while reading it cannot
                // escape this catch block.
                Log("启动失败 · Revit " + SafeVersion(app) + " · .NET " + Environment.Version + "\n" + ex);
                // The dialog has its own try so that a failing dialog still lets Failed be
                // returned.
                try { TaskDialog.Show("天河落 · 启动失败",
                    ex.GetType().Name + ": " + ex.Message + "\n\n详细信息已保存到：\n" + LogPath
                    + "\n请把这个文件发给供应商。"); } catch { }
                return Result.Failed;
            }
        }

        static string SafeVersion(UIControlledApplication app)
        {
            try { return app.ControlledApplication.VersionNumber + " (" + app.ControlledApplication.VersionBuild + ")"; }
            catch { return "?"; }
        }

        static string LogPath { get { return Path.Combine(Store.Root, "logs", "startup.log"); } }
        /// <summary>
        /// Every error is swallowed, so logging can never break startup or shutdown. Each entry
        /// gets a local timestamp prefix and a trailing newline.
        /// </summary>
        static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + text + "\n");
            }
            catch { }
        }

        Result StartupCore(UIControlledApplication app)
        {
            try { Directory.CreateDirectory(Store.PluginsDir); } catch { }

            // 启动第一件事：宿主自更新。任何一步失败都不能阻断启动——
            // 即便这里挂了，装好的插件仍然要能用。
            try { HostUpdater.CleanupIfApplied(); } catch { }

            // Must come before InstallDependencyResolver, which captures this file's directory
            // once, when it is installed.
            _asmPath = Assembly.GetExecutingAssembly().Location;
            InstallDependencyResolver();

            app.CreateRibbonTab(TabName);
            var panel = app.CreateRibbonPanel(TabName, TabName);

            // 始终在第一位的固定按钮
            var openData = new PushButtonData("GALRANO_Open", "插件中心", _asmPath, typeof(OpenLauncher).FullName);
            openData.ToolTip = "搜索、运行、安装、更新、停用和卸载天河落插件";
            openData.LongDescription = "天河落 GALRANO：Revit 插件宿主。";
            // Added before the plugin panel is created, so this button always sits first on the
            // tab.
            var openBtn = (PushButton)panel.AddItem(openData);
            try
            {
                // If icon drawing fails, the button is left without images instead of failing
                // startup.
                openBtn.LargeImage = Icons.Logo(32);
                openBtn.Image = Icons.Logo(16);
            }
            catch { }

            // 已装插件的按钮放在后面的面板里
            _panel = app.CreateRibbonPanel(TabName, "已装插件");
            SyncRibbon();
            return Result.Succeeded;
        }

        /// <summary>
        /// Adds a session-wide fallback that serves missing assemblies from the host's own folder.
        /// </summary>
        static void InstallDependencyResolver()
        {
            string dir = Path.GetDirectoryName(_asmPath);
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object _, ResolveEventArgs args)
            {
                try
                {
                    string name = new AssemblyName(args.Name).Name;
                    // Satellite resource requests get null, so normal culture fallback continues.
                    if (name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;
                    string file = Path.Combine(dir, name + ".dll");
                    if (!File.Exists(file)) return null;
                    // If an assembly with the same simple name is already loaded and not dynamic,
                    // it is reused instead of loading a second copy. Versions are not compared,
                    // and this check runs only when the file exists in the folder.
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        if (string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase) && !a.IsDynamic)
                            return a;
                    return Assembly.LoadFrom(file);
                }
                catch { return null; }
            };
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            // A line is logged only when an updater was actually launched. Shutdown always reports
            // Succeeded.
            if (HostUpdater.LaunchApplierIfPending())
                Log("已启动宿主更新程序，Revit 退出后将自动安装更新。");
            return Result.Succeeded;
        }

        /// <summary>
        /// Brings the ribbon in line with Store. Slots of uninstalled plugins are released first,
        /// then each enabled plugin gets a slot and its button is updated, and finally unused
        /// buttons are hidden.
        /// </summary>
        public static void SyncRibbon()
        {
            if (_panel == null) return;
            try
            {
                var all = Store.List();
                // Releasing before assigning lets an enabled plugin take a slot freed in this same
                // pass.
                Store.ReleaseMissingSlots(all.Select(i => i.Manifest.Id));

                var want = new HashSet<int>();
                foreach (var p in all.Where(p => p.Enabled))
                {
                    int slot = Store.AssignSlot(p.Manifest.Id);
                    if (slot == 0) continue;  // 12 个槽位已占满
                    want.Add(slot);

                    PushButton btn;
                    if (!_buttons.TryGetValue(slot, out btn))
                    {
                        // The button id and the command class both use the two-digit slot number,
                        // e.g. slot 3 gives "GALRANO_Slot03" and "GALRANO.Host.Slot03".
                        var data = new PushButtonData("GALRANO_Slot" + slot.ToString("00"), p.Manifest.Name,
                            _asmPath, "GALRANO.Host.Slot" + slot.ToString("00"));
                        btn = (PushButton)_panel.AddItem(data);
                        _buttons[slot] = btn;
                    }
                    btn.ItemText = p.Manifest.Name;
                    // Falls back to the plugin name when the description is blank.
                    btn.ToolTip = string.IsNullOrWhiteSpace(p.Manifest.Description) ? p.Manifest.Name : p.Manifest.Description;
                    try
                    {
                        btn.LargeImage = Icons.ForPlugin(p, 32);
                        btn.Image = Icons.ForPlugin(p, 16);
                    }
                    catch { }
                    btn.Visible = true;
                }
                // Any created button whose slot was not claimed in this pass is hidden. Any
                // exception during the sync is swallowed, which can leave the ribbon partly
                // updated.
                foreach (var kv in _buttons)
                    if (!want.Contains(kv.Key)) kv.Value.Visible = false;
            }
            catch { }
        }
    }

    /// <summary>
    /// 给插件生成按钮图标：按钮大小的圆角底块上放一个白字符号，明暗交给渐变。
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Parses through WPF's ColorConverter. An invalid string throws, and ForPlugin does not
        /// catch that, so it reaches SyncRibbon's catch.
        /// </summary>
        static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
        /// <summary>
        /// Moves each channel the fraction k toward 255 and drops alpha, e.g. R=59 with k=0.18
        /// gives 59+196*0.18=94.28, truncated to 94.
        /// </summary>
        static Color Lighten(Color c, double k) { return Color.FromRgb((byte)(c.R + (255 - c.R) * k), (byte)(c.G + (255 - c.G) * k), (byte)(c.B + (255 - c.B) * k)); }
        /// <summary>
        /// Scales each channel toward 0, e.g. 59 with k=0.22 gives 46.02, truncated to 46.
        /// </summary>
        static Color Darken(Color c, double k) { return Color.FromRgb((byte)(c.R * (1 - k)), (byte)(c.G * (1 - k)), (byte)(c.B * (1 - k))); }

        /// <summary>插件中心的 Logo。小于 48px 用粗描边的小螺旋，
        /// 更大用描边更细的主螺旋。</summary>
        public static BitmapSource Logo(int px) { return DrawLogo(px, small: px < 48); }

        /// <summary>
        /// Drawn in a 512-unit design space scaled to px. The small variant uses a flat fill and a
        /// 30-unit stroke instead of 13 units, e.g. at 16px, 30 units become about 0.94 px.
        /// </summary>
        static BitmapSource DrawLogo(int px, bool small)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(px / 512.0, px / 512.0));
                Brush fill = small ? new SolidColorBrush(C("#1668DC"))
                                   : (Brush)new LinearGradientBrush(C("#3FA9FF"), C("#0B4FC4"), new Point(0.5, 0), new Point(0.5, 1));
                dc.DrawGeometry(fill, null, LogoGeometry.Polyline(LogoGeometry.Drop, true));
                var pen = new Pen(Brushes.White, small ? 30.0 : 13.0)
                {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
                };
                dc.DrawGeometry(null, pen, LogoGeometry.Polyline(small ? LogoGeometry.SpiralSmall : LogoGeometry.SpiralMain, false));
                dc.Pop();
            }
            // At 96 DPI the bitmap is exactly px pixels square. Freezing makes it immutable and
            // usable from any thread.
            var rtb = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Prefers icon.png in the plugin folder. If that file is missing or fails to decode, a
        /// badge is generated.
        /// </summary>
        public static BitmapSource ForPlugin(Installed p, int px)
        {
            string png = Path.Combine(p.Dir, "icon.png");
            if (File.Exists(png))
            {
                try
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the PNG is not held open
                    // afterwards. DecodePixelWidth decodes it straight at button size.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(png);
                    img.DecodePixelWidth = px;
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
                catch { }
            }
            return Generate(p.Manifest, px);
        }

        /// <summary>
        /// The glyph comes from the manifest or is guessed from the name. The colour comes from the
        /// manifest, then the category table, then a default. For a 32px button, one character gets
        /// a font of 32*0.58=18.56 and longer glyphs 32*0.40=12.8.
        /// </summary>
        public static BitmapSource Generate(Manifest m, int px)
        {
            string glyph = !string.IsNullOrWhiteSpace(m.Glyph) ? m.Glyph : GuessGlyph(m.Name);
            Color color;
            if (!string.IsNullOrWhiteSpace(m.Color)) color = C(m.Color);
            else
            {
                string hex;
                // A null category becomes "" because Dictionary lookups throw on a null key.
                color = CategoryColor.TryGetValue(m.Category ?? "", out hex) ? C(hex) : C("#3B9BFF");
            }
            return Badge(px, glyph, color, glyph.Length > 1 ? 0.40 : 0.58, true);
        }

        static readonly Dictionary<string, string> CategoryColor = new Dictionary<string, string>
        {
            ["市政管线"] = "#2F8CFF", ["出图打印"] = "#8B5CF6",
            ["数据处理"] = "#10B981", ["导出"]     = "#F59E0B",
            ["建模辅助"] = "#EC4899", ["视图管理"] = "#06B6D4",
        };

        /// <summary>没给 glyph 时从名字猜一个：
        /// 去掉"一键""清理"等前缀后取首字，没有字时用 T。</summary>
        static string GuessGlyph(string name)
        {
            string n = name.Trim();
            // The longer prefix "清理重复" is tested before "清理" so it wins. Only the first match is
            // stripped, and only when something remains: "一键" alone stays whole and yields "一".
            foreach (var p in new[] { "一键", "清理重复", "清理", "强电" })
                if (n.StartsWith(p) && n.Length > p.Length) { n = n.Substring(p.Length); break; }
            return n.Length > 0 ? n.Substring(0, 1) : "T";
        }

        /// <summary>按钮用的字符符号：渐变圆角底块、顶部高光、居中的白字。</summary>
        static BitmapSource Badge(int px, string text, Color baseColor, double fontScale, bool bold)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                // At 32px: corner radius 7.68, inset 1.28, so the block is 29.44 units square.
                double r = px * 0.24, inset = px * 0.04;
                var rect = new Rect(inset, inset, px - 2 * inset, px - 2 * inset);
                var bg = new LinearGradientBrush(Lighten(baseColor, 0.18), Darken(baseColor, 0.22), 60);
                // The border is px/40 wide but never under 1, so at 32px, 0.8 becomes 1.
                dc.DrawRoundedRectangle(bg, new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), Math.Max(1, px / 40.0)), rect, r, r);
                // 顶部一条高光
                var hl = new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90);
                // The highlight sits a further 4% inside the block and covers its upper 46%.
                dc.DrawRoundedRectangle(hl, null, new Rect(rect.X + px * 0.04, rect.Y + px * 0.04, rect.Width - px * 0.08, rect.Height * 0.46), r * 0.7, r * 0.7);
                var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                    px * fontScale, Brushes.White, 1.0);
                // Centred using the measured text size, then nudged down by 1% of px.
                dc.DrawText(ft, new Point((px - ft.Width) / 2.0, (px - ft.Height) / 2.0 + px * 0.01));
            }
            var rtb = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return rtb;
        }
    }

    /// <summary>执行插件：dll 按字节加载（有 PDB 时一并加载），py 交给 PyRunner。</summary>
    static class HotLoader
    {
        /// <summary>
        /// Keyed by path plus a SHA-256 of the contents. Unchanged bytes reuse the loaded assembly,
        /// while a rebuilt DLL at the same path loads as a new one, and earlier copies stay loaded.
        /// </summary>
        static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        static Assembly LoadBytes(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string key = path + "|" + NetCompat.ToHex(NetCompat.Sha256(bytes));
            // Hashing happens outside the lock. The lock only guards the lookup, the load and the
            // insert.
            lock (Loaded)
            {
                Assembly a;
                if (Loaded.TryGetValue(key, out a)) return a;
                string pdb = Path.ChangeExtension(path, ".pdb");
                // Loading from bytes leaves the files unlocked on disk. A pdb next to the DLL is
                // passed in as well.
                a = File.Exists(pdb) ? Assembly.Load(bytes, File.ReadAllBytes(pdb)) : Assembly.Load(bytes);
                Loaded[key] = a;
                return a;
            }
        }

        public static Result Run(Installed p, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Manifests asking for a plugin interface above 1 are refused before anything loads.
            if (p.Manifest.HostApi > 1)
            {
                message = "「" + p.Manifest.Name + "」需要更新的宿主（插件接口 v" + p.Manifest.HostApi + "）。"
                        + "请在插件中心更新宿主。";
                return Result.Failed;
            }
            // Python plugins branch off before the DLL check, so they need no DllPath.
            if (p.Manifest.IsPython) return PyRunner.Run(p, data, ref message);
            if (!File.Exists(p.DllPath)) { message = "找不到 " + p.DllPath; return Result.Failed; }

            string dir = p.Dir;
            // Serves dependencies from the plugin's own folder through LoadBytes, so they are
            // cached by content too. It is registered only for this run and removed in finally.
            ResolveEventHandler resolve = delegate(object _, ResolveEventArgs args)
            {
                string dep = Path.Combine(dir, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(dep) ? LoadBytes(dep) : null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                Assembly asm = LoadBytes(p.DllPath);
                // throwOnError makes a missing entry type go to the catch and its dialog.
                var type = asm.GetType(p.Manifest.Entry, true);
                var cmd = Activator.CreateInstance(type) as IExternalCommand;
                if (cmd == null) { message = p.Manifest.Entry + " 没有实现 IExternalCommand"; return Result.Failed; }
                return cmd.Execute(data, ref message, elements);
            }
            catch (Exception ex)
            {
                // Constructor failures from Activator arrive wrapped in TargetInvocationException,
                // so the inner exception is shown instead. Exceptions from Execute itself are also
                // reported here.
                Exception real = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                TaskDialog.Show("天河落 · 插件出错：" + p.Manifest.Name, real.ToString());
                message = real.Message;
                return Result.Failed;
            }
            finally { AppDomain.CurrentDomain.AssemblyResolve -= resolve; }
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// The plugin must still be listed and enabled. Otherwise the user is told, the ribbon is
        /// resynced to hide the stale button, and Cancelled is returned.
        /// </summary>
        public static Result RunSlot(int slot, ExternalCommandData data, ref string message, ElementSet elements)
        {
            string id = Store.PluginInSlot(slot);
            var p = id == null ? null : Store.List().FirstOrDefault(x => x.Manifest.Id == id && x.Enabled);
            if (p == null)
            {
                TaskDialog.Show("天河落", "这个按钮对应的插件已被卸载或停用。请打开「插件中心」。");
                App.SyncRibbon();
                return Result.Cancelled;
            }
            return HotLoader.Run(p, data, ref message, elements);
        }
    }

    /// <summary>
    /// With Manual mode Revit opens no transaction, so any plugin run from here must manage its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenLauncher : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var win = new LauncherWindow();
            PyBridge.AttachToRevit(win);
            win.ShowDialog();
            // The ribbon is resynced after the modal window closes, whatever was changed inside
            // it.
            App.SyncRibbon();
            // A plugin picked in the window runs within this same command call, after the window
            // has closed.
            if (win.RunTarget != null)
                return HotLoader.Run(win.RunTarget, data, ref message, elements);
            return Result.Succeeded;
        }
    }
}
