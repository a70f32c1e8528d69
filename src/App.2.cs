/*
 * Sets up the host's Revit ribbon and keeps its plugin buttons in step with the installed plugins.
 * On startup it creates a tab holding a launcher button and a second panel of numbered slot
 * buttons. SyncRibbon binds each enabled plugin to a slot through Store, creates a slot's button
 * the first time that slot is used, and afterwards only relabels, shows or hides it. The static
 * fields are shared between startup and SyncRibbon, which does nothing until StartupCore has set
 * _panel. Startup failures are appended to a log under Store.Root and shown in a dialog. On
 * shutdown, a pending host update is launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace GALRANO.Host
{
    /// <summary>
    /// 唯一需要向 Revit 注册的程序集。之后启用 / 停用 / 安装 / 卸载插件都不再改动 Revit 的注册。
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Used both as the ribbon tab name and as the title of its first panel.
        /// </summary>
        private const string TabName = "天河落";

        /// <summary>功能区预留几个插槽按钮。</summary>
        public const int MaxSlots = 12;

        /// <summary>
        /// Every ribbon button here points at this assembly's path, so StartupCore sets it before
        /// any PushButtonData is built, both here and in SyncRibbon.
        /// </summary>
        private static string _asmPath = "";
        private static RibbonPanel _panel;
        /// <summary>
        /// Slot buttons keyed by slot number; they are never removed from the panel, only hidden,
        /// so a slot's button is reused by later syncs.
        /// </summary>
        private static readonly Dictionary<int, PushButton> _buttons = new Dictionary<int, PushButton>();

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                var r = StartupCore(app);
                Log($"启动成功 · Revit {app.ControlledApplication.VersionNumber} ({app.ControlledApplication.VersionBuild}) · .NET {Environment.Version} · 宿主 {typeof (App).Assembly.GetName().Version}");
                return r;
            }
            catch (Exception ex)
            {
                // Reads the version through SafeVersion, so an exception while querying Revit
                // cannot escape this catch block.
                Log($"启动失败 · Revit {SafeVersion(app)} · .NET {Environment.Version}\n{ex}");
                // The dialog has its own try so that Failed is still returned if it cannot be
                // shown.
                try { TaskDialog.Show("天河落 · 启动失败", $"{ex.GetType().Name}: {ex.Message}\n\n详细信息已保存到：\n{LogPath}\n请把这个文件发给供应商。"); } catch { }
                return Result.Failed;
            }
        }
        private static string SafeVersion(UIControlledApplication app)
        {
            try { return app.ControlledApplication.VersionNumber + " (" + app.ControlledApplication.VersionBuild + ")"; } catch { return "?"; }
        }
        private static string LogPath => Path.Combine(Store.Root, "logs", "startup.log");
        private static void Log(string text)
        {
            // Creates the log directory on every call and swallows any error, so logging can never
            // break startup.
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\n"); }
            catch { }
        }
        private Result StartupCore(UIControlledApplication app)
        {
            // Errors from these two steps are ignored so the ribbon is still built.
            try { Directory.CreateDirectory(Store.PluginsDir); } catch { }
            try { HostUpdater.CleanupIfApplied(); } catch { }
            _asmPath = Assembly.GetExecutingAssembly().Location;
            app.CreateRibbonTab(TabName);
            var panel = app.CreateRibbonPanel(TabName, TabName);
            var openData = new PushButtonData("GALRANO_Open", "插件中心", _asmPath, typeof (OpenLauncher).FullName)
            {
                ToolTip = "搜索、运行、安装、更新、停用和卸载天河落插件",
                LongDescription = "天河落 GALRANO：Revit 插件宿主。"
            };
            var openBtn = (PushButton)panel.AddItem(openData);
            // A failure to draw the icon only leaves the button without an image.
            try { openBtn.LargeImage = Icons.Logo(32); openBtn.Image = Icons.Logo(16); } catch { }

            // Storing the panel is what lets SyncRibbon create and update slot buttons from now
            // on.
            _panel = app.CreateRibbonPanel(TabName, "已装插件");
            SyncRibbon();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            if (HostUpdater.LaunchApplierIfPending())
                Log("已启动宿主更新程序，Revit 退出后将自动安装更新。");
            return Result.Succeeded;
        }

        /// <summary>
        /// 把功能区插槽对齐到当前启用的插件。插件在插件中心启用 / 停用 / 安装 / 卸载之后调用。
        /// </summary>
        public static void SyncRibbon()
        {
            if (_panel == null) return;
            try
            {
                var all = Store.List();
                // Passes the ids of every installed plugin, whether enabled or not, before any
                // slot is assigned below.
                Store.ReleaseMissingSlots(all.Select(i => i.Manifest.Id));
                // 把启用的插件登记进插槽。
                var used = new HashSet<int>();
                foreach (var inst in all.Where(i => i.Enabled))
                {
                    int slot = Store.AssignSlot(inst.Manifest.Id);
                    // A returned slot of 0 is treated as no slot, and that plugin gets no button.
                    if (slot == 0) continue;
                    used.Add(slot);
                    if (!_buttons.TryGetValue(slot, out var btn))
                    {
                        // The command class name is derived from the slot, e.g. slot 7 gives id
                        // GALRANO_Slot07 and class GALRANO.Host.Slot07 in this assembly.
                        var data = new PushButtonData($"GALRANO_Slot{slot:00}", inst.Manifest.Name,
                            _asmPath, $"GALRANO.Host.Slot{slot:00}");
                        btn = (PushButton)_panel.AddItem(data);
                        _buttons[slot] = btn;
                    }
                    // Text, tooltip and icon are refreshed on every sync, including for reused
                    // buttons, so a slot that moves to another plugin shows that plugin.
                    btn.ItemText = inst.Manifest.Name;
                    btn.ToolTip = string.IsNullOrWhiteSpace(inst.Manifest.Description) ? inst.Manifest.Name : inst.Manifest.Description;
                    try { btn.LargeImage = Icons.ForPlugin(inst, 32); btn.Image = Icons.ForPlugin(inst, 16); } catch { }
                    btn.Visible = true;
                }
                // Any slot not claimed in this pass has its button hidden rather than deleted.
                foreach (var kv in _buttons) if (!used.Contains(kv.Key)) kv.Value.Visible = false;
            }
            catch { }
        }
    }
}
