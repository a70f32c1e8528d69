/*
 * Stand-in for Revit starting an add-in (Revit is not rebuilt here). It does Revit's part and no
 * more: reads the .addin manifest, loads the assembly and creates the application class it names,
 * calls OnStartup, runs each command class named on the command line (or typed, one a line) as a
 * ribbon click would, and calls OnShutdown. What Revit would show is printed.
 *   mono RevitStart.exe PATH/GALRANO.addin [Slot01 OpenLauncher ...]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class RevitStart
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: RevitStart.exe PATH/GALRANO.addin [CommandClass ...]");
            return 2;
        }
        string addin = Path.GetFullPath(args[0]);
        var node = XDocument.Load(addin).Root.Element("AddIn");
        string asmPath = Path.Combine(Path.GetDirectoryName(addin), node.Element("Assembly").Value.Replace('\\', Path.DirectorySeparatorChar));
        string appClass = node.Element("FullClassName").Value;
        var asm = Assembly.LoadFrom(asmPath);
        var app = (IExternalApplication)Activator.CreateInstance(asm.GetType(appClass, true));

        var ui = new UIControlledApplication();
        ui.ControlledApplication.VersionNumber = "2024";
        ui.ControlledApplication.VersionBuild = "stand-in";
        Console.WriteLine("OnStartup: " + app.OnStartup(ui));
        foreach (var panel in ui.Panels)
            Console.WriteLine("  panel " + panel.Name + ": " + string.Join(", ", panel.Items.Where(i => i.Visible).Select(i => i.ItemText)));

        IEnumerable<string> commands = args.Length > 1 ? args.Skip(1) : ReadLines();
        string ns = appClass.Substring(0, appClass.LastIndexOf('.') + 1);
        foreach (var name in commands.Select(c => c.Trim()).Where(c => c.Length > 0))
        {
            try
            {
                var type = asm.GetType(name, false) ?? asm.GetType(ns + name, true);
                var cmd = (IExternalCommand)Activator.CreateInstance(type);
                string message = "";
                var r = cmd.Execute(new ExternalCommandData(), ref message, new ElementSet());
                Console.WriteLine(name + ": " + r + (string.IsNullOrEmpty(message) ? "" : " · " + message));
            }
            catch (Exception ex)
            {
                // Revit reports an exception that escapes a command in a dialog of its own.
                TaskDialog.Show(name, ex.ToString());
            }
        }
        Console.WriteLine("OnShutdown: " + app.OnShutdown(ui));
        return 0;
    }

    static IEnumerable<string> ReadLines()
    {
        string line;
        while ((line = Console.ReadLine()) != null) yield return line;
    }
}
