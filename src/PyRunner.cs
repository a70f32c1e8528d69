/*
 * Runs a Python plugin's entry script with IronPython in a fresh engine, with the plugin's folder
 * on the module search path and the command data in the script's scope. A Python error is shown
 * and reported the way HotLoader reports a DLL plugin's exception.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace GALRANO.Host
{
    static class PyRunner
    {
        public static Result Run(Installed p, ExternalCommandData data, ref string message)
        {
            var engine = Python.CreateEngine();
            var paths = engine.GetSearchPaths();
            paths.Add(p.Dir);
            engine.SetSearchPaths(paths);
            string script = Path.Combine(p.Dir, p.Manifest.Entry);
            var scope = engine.CreateScope();
            scope.SetVariable("__file__", script);
            scope.SetVariable("commandData", data);
            try
            {
                engine.ExecuteFile(script, scope);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("天河落 · 插件出错：" + p.Manifest.Name, engine.GetService<ExceptionOperations>().FormatException(ex));
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
