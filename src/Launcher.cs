/*
 * Provides two ribbon entry points into HotLoader. RunSlot resolves a slot button to its enabled
 * plugin and runs it; if the binding is stale it resyncs the ribbon instead. OpenLauncher shows
 * the plugin centre window modally, resyncs the ribbon, then runs the plugin chosen in the window,
 * if any.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace GALRANO.Host
{
    public static class Launcher
    {
        /// <summary>运行插槽当前绑定的插件（热加载）。</summary>
        public static Result RunSlot(int slot, ExternalCommandData data, ref string message, ElementSet elements)
        {
            string id = Store.PluginInSlot(slot);
            // The plugin must be both bound to the slot and currently enabled.
            var inst = id == null ? null : Store.List().FirstOrDefault(p => p.Manifest.Id == id && p.Enabled);
            if (inst == null)
            {
                TaskDialog.Show("天河落", "这个按钮对应的插件已被卸载或停用。请打开「插件中心」。");
                // Resyncing hides or rebinds the stale button that was just clicked.
                App.SyncRibbon();
                return Result.Cancelled;
            }
            return HotLoader.Run(inst, data, ref message, elements);
        }
    }

    /// <summary>「插件中心」的 ribbon 按钮。窗口关闭后若选中了要运行的插件，就热加载运行它。</summary>
    [Transaction(TransactionMode.Manual)]
    public class OpenLauncher : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var win = new LauncherWindow();
            PyBridge.AttachToRevit(win);
            win.ShowDialog();
            // Synced after the modal window closes, since plugins may have been enabled, disabled,
            // installed or removed in it.
            App.SyncRibbon();
            return win.RunTarget != null ? HotLoader.Run(win.RunTarget, data, ref message, elements)
                                         : Result.Succeeded;
        }
    }
}
