// Helpers for the tests: a private Store.Root, plugin DLLs compiled on the fly, .thlp packages,
// and the site stand-in (stubs/site/site.py) on a free port.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using GALRANO.Host;
using Xunit;

// Store.Root follows XDG_CONFIG_HOME, which is process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALRANO.Host.Tests
{
    /// <summary>
    /// Gives each test a fresh temporary directory and points XDG_CONFIG_HOME into it, so
    /// Store.Root and its plugins live there and disappear on Dispose. It also builds test inputs:
    /// C# plugin DLLs compiled at run time, manifest JSON, and zip packages. SiteSandbox adds a
    /// Python site server on a free loopback port and writes Store's config.json so catalog,
    /// download counts and host updates go to it. A derived test class relies on xUnit creating a
    /// new instance per test, so every test gets its own directory.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps directories from separate tests apart.
        /// </summary>
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "galrano-test-" + Guid.NewGuid().ToString("N"));

        protected Sandbox()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        }

        public virtual void Dispose()
        {
            // Cleanup errors, such as a file still held open, are swallowed so they do not fail a
            // test that passed.
            try { Directory.Delete(Temp, true); } catch { }
        }

        public static string RepoRoot
        {
            get
            {
                // Walks up from the test output directory until a parent contains
                // stubs/site/site.py, the server script SiteSandbox starts.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "site", "site.py"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Compiles C# source into an assembly at path, against the Revit stand-in.</summary>
        public static void Compile(string source, string path)
        {
            using (var cs = new Microsoft.CSharp.CSharpCodeProvider())
            {
                // The only references are System.dll and the assembly that defines
                // IExternalCommand, so the source can use only those.
                var opts = new CompilerParameters(new[] { "System.dll", typeof(IExternalCommand).Assembly.Location }, path);
                var res = cs.CompileAssemblyFromSource(opts, source);
                // All compiler errors are joined into one exception, so a broken source shows
                // every error at once.
                if (res.Errors.HasErrors)
                {
                    var sb = new StringBuilder();
                    foreach (CompilerError e in res.Errors) sb.AppendLine(e.ToString());
                    throw new InvalidOperationException(sb.ToString());
                }
            }
        }

        /// <summary>A DLL plugin whose command writes text to effectFile.</summary>
        public string PluginDll(string id, string text, string effectFile)
        {
            // A new build folder per call lets the same id be compiled twice, as two versions of
            // one plugin are, without overwriting an earlier DLL.
            string dll = Path.Combine(Temp, "build-" + Guid.NewGuid().ToString("N"), id + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            // effectFile and text are spliced straight into string literals; NotACommand exists so
            // a manifest can name a class that is not a command.
            Compile(@"using Autodesk.Revit.UI; using Autodesk.Revit.DB;
                public class Hello : IExternalCommand {
                    public Result Execute(ExternalCommandData d, ref string m, ElementSet e) {
                        System.IO.File.WriteAllText(@""" + effectFile + @""", """ + text + @""");
                        return Result.Succeeded; } }
                public class NotACommand { }", dll);
            return dll;
        }

        /// <summary>
        /// Built by concatenation without escaping; the name is always id plus " plugin", which the
        /// install test checks.
        /// </summary>
        public static string ManifestJson(string id, string version, string entry, int hostApi = 1) =>
            "{\"id\":\"" + id + "\",\"name\":\"" + id + " plugin\",\"version\":\"" + version + "\",\"entry\":\"" + entry
            + "\",\"hostApi\":" + hostApi + "}";

        /// <summary>Zips files (entry name → bytes) into a package at path.</summary>
        public static string Zip(string path, Dictionary<string, byte[]> files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Entry names are written as given, so a test can put a "../" name into a package.
            using (var arc = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var f in files)
                    using (var s = arc.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
            return path;
        }

        /// <summary>A .thlp for a DLL plugin with entry Hello.</summary>
        public string DllPackage(string path, string id, string version, string text, string effectFile) =>
            Zip(path, new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Encoding.UTF8.GetBytes(ManifestJson(id, version, "Hello")),
                [id + ".dll"] = File.ReadAllBytes(PluginDll(id, text, effectFile)),
            });

        /// <summary>Runs a slot's command as its ribbon button would.</summary>
        public static Result Click(IExternalCommand slotCommand, out string message)
        {
            // The message starts empty, so a Store failure message is whatever the command writes
            // into it.
            message = "";
            return slotCommand.Execute(new ExternalCommandData(), ref message, new Autodesk.Revit.DB.ElementSet());
        }
    }

    /// <summary>The site stand-in serving Temp/site, with Store's settings pointed at it.</summary>
    public abstract class SiteSandbox : Sandbox
    {
        /// <summary>
        /// Root directory the server serves; packages go under store and host files under host.
        /// </summary>
        protected readonly string Site;
        protected readonly string BaseUrl;
        readonly Process _server;

        protected SiteSandbox()
        {
            Site = Path.Combine(Temp, "site");
            Directory.CreateDirectory(Path.Combine(Site, "store"));
            Directory.CreateDirectory(Path.Combine(Site, "host"));
            // Binding port 0 lets the OS pick a free port, and the listener is stopped so the
            // Python server can bind that port next.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(RepoRoot, "stubs", "site", "site.py") + "\" --port " + port + " --root \"" + Site + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no request is sent before it
            // listens.
            _server.StandardOutput.ReadLine();  // the line it prints once it listens
            PointStoreAt(BaseUrl);
        }

        protected static void PointStoreAt(string baseUrl)
        {
            // Store.Root may not exist yet in a fresh sandbox, and config.json must be written
            // there.
            Directory.CreateDirectory(Store.Root);
            File.WriteAllText(Path.Combine(Store.Root, "config.json"),
                "{\"catalogUrl\":\"" + baseUrl + "store/catalog.json\",\"countsUrl\":\"" + baseUrl + "store/downloads\","
                + "\"hostUpdateUrl\":\"" + baseUrl + "host/host.json\"}");
        }

        public override void Dispose()
        {
            // The server is stopped before the base class deletes Temp, so its files are not in
            // use during the delete.
            try { _server.Kill(); _server.WaitForExit(); } catch { }
            base.Dispose();
        }
    }
}
