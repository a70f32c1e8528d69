/*
 * Ties a WPF window to Revit's main window, so the plugin centre opens as Revit's owned dialog:
 * it stays above Revit and is minimised with it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace GALRANO.Host
{
    static class PyBridge
    {
        public static void AttachToRevit(Window win)
        {
            new WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
        }
    }
}
