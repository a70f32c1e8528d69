// Installed plugins: .thlp install, enable/disable, uninstall, slots, and running through a slot
// command → Launcher → HotLoader (DLL) or PyRunner (Python).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Xunit;

namespace GALRANO.Host.Tests
{
    /// <summary>
    /// Exercises installed plugins on a private config directory. Packages are built with the
    /// Sandbox helpers, passed to Store.InstallPackage, then inspected through Store.List or run by
    /// calling a slot command through Click. A plugin runs from a slot only after it is installed
    /// and Store.AssignSlot has mapped it, so each run test installs, assigns and then clicks.
    /// Results are checked through the files the plugin writes, not only through the returned
    /// Result.
    /// </summary>
    public class PluginTests : Sandbox
    {
        string Effect => Path.Combine(Temp, "effect.txt");

        /// <summary>
        /// Single throws if the id is absent or listed twice, so every lookup also asserts exactly
        /// one installed copy.
        /// </summary>
        Installed Only(string id) => Store.List().Single(p => p.Manifest.Id == id);

        /// <summary>
        /// The manifest names main.py as its entry, so Store treats the package as a Python plugin.
        /// </summary>
        string PythonPackage(string id, string script) => Zip(Path.Combine(Temp, id + ".thlp"), new Dictionary<string, byte[]>
        {
            ["manifest.json"] = Encoding.UTF8.GetBytes(ManifestJson(id, "1.0.0", "main.py")),
            ["main.py"] = Encoding.UTF8.GetBytes(script),
        });

        [Fact]
        public void InstalledPackageIsListedAndRunsFromItsSlot()
        {
            // The compiled Hello command writes "ran v1" into Effect, which is how the click below
            // is proven to have run this plugin.
            var m = Store.InstallPackage(DllPackage(Path.Combine(Temp, "hello.thlp"), "hello", "1.0.0", "ran v1", Effect));

            Assert.Equal("hello", m.Id);
            var p = Only("hello");
            Assert.Equal("1.0.0", p.Manifest.Version);
            Assert.Equal("hello plugin", p.Manifest.Name);
            Assert.True(p.Enabled);
            // The slot table is empty at this point, so the lowest free slot is 1, and that is why
            // Slot01 is the command clicked.
            Assert.Equal(1, Store.AssignSlot("hello"));
            Assert.Equal(Result.Succeeded, Click(new Slot01(), out _));
            Assert.Equal("ran v1", File.ReadAllText(Effect));
        }

        [Fact]
        public void NewerPackageReplacesTheOldOneAndKeepsItsEnabledState()
        {
            // Version 1 carries only a marker file and no DLL; it is never run, only replaced.
            Store.InstallPackage(Zip(Path.Combine(Temp, "v1.thlp"), new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Encoding.UTF8.GetBytes(ManifestJson("hello", "1.0.0", "Hello")),
                ["old.txt"] = new byte[1],
            }));
            Store.SetEnabled("hello", false);

            Store.InstallPackage(DllPackage(Path.Combine(Temp, "v2.thlp"), "hello", "2.0.0", "v2", Effect));

            var p = Only("hello");
            Assert.Equal("2.0.0", p.Manifest.Version);
            Assert.False(p.Enabled);
            // The marker from version 1 must be gone, so an upgrade replaces the plugin directory
            // instead of merging into it.
            Assert.False(File.Exists(Path.Combine(p.Dir, "old.txt")));
        }

        [Theory]
        [InlineData("no manifest", "manifest.json")]
        [InlineData("bad id", "id")]
        [InlineData("zip entry outside", "../outside.txt")]
        [InlineData("python entry outside", "../main.py")]
        public void RefusedPackageInstallsNothing(string kind, string inMessage)
        {
            var files = new Dictionary<string, byte[]> { ["main.py"] = new byte[1] };
            // Each case breaks exactly one rule: a missing manifest, an id that climbs out with
            // "../", a zip entry named outside the package, or a Python entry path outside it.
            string id = kind == "bad id" ? "../evil" : "fine";
            string entry = kind == "python entry outside" ? "../main.py" : "main.py";
            if (kind != "no manifest") files["manifest.json"] = Encoding.UTF8.GetBytes(ManifestJson(id, "1.0.0", entry));
            if (kind == "zip entry outside") files["../outside.txt"] = new byte[1];

            var ex = Assert.Throws<InvalidDataException>(() => Store.InstallPackage(Zip(Path.Combine(Temp, "bad.thlp"), files)));

            Assert.Contains(inMessage, ex.Message);
            Assert.Empty(Store.List());
            // Besides the throw, nothing may be left half-extracted in the plugins directory.
            Assert.Empty(Directory.GetFileSystemEntries(Store.PluginsDir));
        }

        [Fact]
        public void DisableEnableAndUninstallLastOnDisk()
        {
            Store.InstallPackage(PythonPackage("tool", "pass"));

            Store.SetEnabled("tool", false);
            Assert.False(Only("tool").Enabled);
            // The enabled flag is persisted in state.json under Store.Root; the test only checks
            // that the id is written there.
            Assert.Contains("tool", File.ReadAllText(Path.Combine(Store.Root, "state.json")));
            Store.SetEnabled("tool", true);
            Assert.True(Only("tool").Enabled);

            string dir = Only("tool").Dir;
            Store.Uninstall("tool");
            Assert.Empty(Store.List());
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SlotsKeepTheirPluginTakeTheLowestFreeAndRunOut()
        {
            // Assigning "a" again at 100 returns its existing slot 1 instead of taking a new one.
            Assert.Equal(1, Store.AssignSlot("a"));
            Assert.Equal(2, Store.AssignSlot("b"));
            Assert.Equal(1, Store.AssignSlot("a"));
            // Fills slots 3 through App.MaxSlots, so the next new id gets 0, meaning no slot is
            // free.
            for (int i = 3; i <= App.MaxSlots; i++) Assert.Equal(i, Store.AssignSlot("p" + i));
            Assert.Equal(0, Store.AssignSlot("thirteenth"));

            // Frees every slot whose plugin is not in the list: "b" in slot 2 and p4 onward, while
            // "a" and p3 keep theirs.
            Store.ReleaseMissingSlots(new[] { "a", "p3" });

            Assert.Equal("a", Store.PluginInSlot(1));
            Assert.Null(Store.PluginInSlot(2));
            // Slot 2 is now the lowest free one, and p3 gets its kept slot 3 back.
            Assert.Equal(2, Store.AssignSlot("thirteenth"));
            Assert.Equal(3, Store.AssignSlot("p3"));
        }

        [Theory]
        [InlineData("host api", "插件接口 v2")]
        [InlineData("missing dll", "找不到")]
        [InlineData("not a command", "没有实现 IExternalCommand")]
        public void SlotCommandFailsWithAMessage(string kind, string inMessage)
        {
            var files = new Dictionary<string, byte[]>
            {
                ["manifest.json"] = Encoding.UTF8.GetBytes(ManifestJson("bad", "1.0.0",
                    kind == "not a command" ? "NotACommand" : "Hello", kind == "host api" ? 2 : 1)),
            };
            if (kind != "missing dll") files["bad.dll"] = File.ReadAllBytes(PluginDll("bad", "ran", Effect));
            Store.InstallPackage(Zip(Path.Combine(Temp, "bad.thlp"), files));
            Store.AssignSlot("bad");

            Assert.Equal(Result.Failed, Click(new Slot01(), out var message));
            Assert.Contains(inMessage, message);
            // The command fails before the plugin code runs, so Effect is never written.
            Assert.False(File.Exists(Effect));
        }

        [Fact]
        public void PythonPluginRunsFromItsSlotAndItsErrorFails()
        {
            // The script writes out.txt beside its own __file__, which is why the check at 141
            // looks in the plugin's Dir.
            Store.InstallPackage(PythonPackage("py", "from System.IO import File, Path\nFile.WriteAllText(Path.Combine(Path.GetDirectoryName(__file__), 'out.txt'), 'from python')\n"));
            Store.InstallPackage(PythonPackage("pyerr", "raise ValueError('boom in python')\n"));
            Store.AssignSlot("py");
            Store.AssignSlot("pyerr");

            Assert.Equal(Result.Succeeded, Click(new Slot01(), out _));
            Assert.Equal("from python", File.ReadAllText(Path.Combine(Only("py").Dir, "out.txt")));
            Assert.Equal(Result.Failed, Click(new Slot02(), out var message));
            // The Python exception text becomes the whole failure message, with no prefix.
            Assert.Equal("boom in python", message);
        }

        [Fact]
        public void PitchRendersTextAndTipOnlyWithVerbAndObj()
        {
            // Text joins verb, obj and result; Tip adds a second line from how and safe joined
            // with " · ".
            var p = System.Text.Json.JsonSerializer.Deserialize<Pitch>("{\"verb\":\"清理\",\"obj\":\"重复标注\",\"result\":\"删 3 个\",\"how\":\"按位置\",\"safe\":\"可撤销\"}");
            Assert.Equal("【清理】重复标注 → 删 3 个", p.Text);
            Assert.Equal("【清理】重复标注 → 删 3 个\n按位置 · 可撤销", p.Tip);

            // With obj missing, both Text and Tip come back empty even though verb and result are
            // set.
            var half = System.Text.Json.JsonSerializer.Deserialize<Pitch>("{\"verb\":\"清理\",\"result\":\"x\"}");
            Assert.Equal("", half.Text);
            Assert.Equal("", half.Tip);
        }
    }
}
