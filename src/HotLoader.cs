/*
 * Runs one installed plugin command. It rejects plugins that need a newer host API and hands
 * Python plugins to PyRunner. For other plugins it reads the DLL, plus its PDB when one sits
 * beside it, as bytes into a fresh collectible AssemblyLoadContext. It then creates the manifest's
 * Entry type as an IExternalCommand, executes it, and unloads the context in finally.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GALRANO.Host
{
    /// <summary>
    /// 热加载。模型：每次运行都用一个一次性的 AssemblyLoadContext。
    /// DLL 字节流直接读进来再 Load(Stream) —— 绝不锁住磁盘上的文件，
    /// 所以更新可以直接覆盖那个 DLL。同一版本再跑一次也是全新加载，不会撞上已加载的副本。
    ///  · Resolving 事件把插件自己的 DLL 一并兜底。
    ///  · 命令返回后该 context 被卸载。
    /// </summary>
    internal static class HotLoader
    {
        public static Result Run(Installed p, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Only plugin API version 1 or lower is accepted by this host.
            if (p.Manifest.HostApi > 1)
            {
                message = $"「{p.Manifest.Name}」需要更新的宿主（插件接口 v{p.Manifest.HostApi}）。请在插件中心更新宿主。";
                return Result.Failed;
            }

            // Python（IronPython）插件交给 PyRunner 运行。
            if (p.Manifest.IsPython) return PyRunner.Run(p, data, ref message);

            if (!File.Exists(p.DllPath)) { message = "找不到 " + p.DllPath; return Result.Failed; }

            string dir = p.Dir;
            // The GUID makes each run's context name unique; the second argument makes it
            // collectible, which Unload in finally requires.
            var ctx = new AssemblyLoadContext("GALRANO-" + p.Manifest.Id + "-" + Guid.NewGuid().ToString("N"), true);
            // Dependencies are looked up by simple name in the plugin folder and also loaded from
            // bytes; returning null lets resolution fail normally.
            ctx.Resolving += (c, name) =>
            {
                string sub = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(sub) ? c.LoadFromStream(new MemoryStream(File.ReadAllBytes(sub))) : null;
            };
            try
            {
                using (var bytes = new MemoryStream(File.ReadAllBytes(p.DllPath)))
                {
                    string pdb = Path.ChangeExtension(p.DllPath, ".pdb");
                    // Loading the PDB alongside gives file and line numbers in the stack trace
                    // shown on error.
                    var asm = File.Exists(pdb)
                        ? ctx.LoadFromStream(bytes, new MemoryStream(File.ReadAllBytes(pdb)))
                        : ctx.LoadFromStream(bytes);

                    // throwOnError sends a missing entry type to the catch, which shows the
                    // dialog.
                    var type = asm.GetType(p.Manifest.Entry, throwOnError: true);
                    var cmd = Activator.CreateInstance(type) as IExternalCommand;
                    if (cmd == null) { message = p.Manifest.Entry + " 没有实现 IExternalCommand"; return Result.Failed; }
                    return cmd.Execute(data, ref message, elements);
                }
            }
            catch (Exception ex)
            {
                // Unwraps TargetInvocationException, e.g. from a throwing constructor, so the
                // dialog and message show the plugin's own exception.
                var inner = (ex as TargetInvocationException)?.InnerException ?? ex;
                TaskDialog.Show("天河落 · 插件出错：" + p.Manifest.Name, inner.ToString());
                message = inner.Message;
                return Result.Failed;
            }
            finally { ctx.Unload(); }
        }
    }
}
