/*
 * Stand-in for Revit's API (a CAD system that is not rebuilt here): the members the host calls,
 * enough for its code to run outside Revit. The ribbon only records what is added to it, and
 * TaskDialog.Show prints to the console.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "";
        public string VersionBuild { get; set; } = "";
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public class ExternalCommandData { }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName) { }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData data)
        {
            // Any data but PushButtonData fails the cast here, whereas Revit's AddItem also takes
            // pulldown, split and other button data.
            var item = new PushButton((PushButtonData)data);
            Items.Add(item);
            return item;
        }
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// Name, assembly and class are dropped here; Revit's PushButtonData keeps them, and the
        /// class is what a click runs.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { Text = text; }
        public string Text { get; }
    }

    public abstract class RibbonItem
    {
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        public PushButton(PushButtonData data) { ItemText = data.Text; ToolTip = data.ToolTip; }
        // Typed object here: a field of a WPF type would stop this class from loading under Mono.
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + "\n" + mainInstruction);
        }
    }
}
