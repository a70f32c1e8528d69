// The store tab's calls through Store, against the site stand-in: catalog, download counts,
// install and update from the catalog, and the refusals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Xunit;

namespace GALRANO.Host.Tests
{
    /// <summary>
    /// Drives Store's network calls against the local site server. Publish writes a package and a
    /// one-entry catalog under Site, then tests fetch the catalog, install from it, read download
    /// counts, and check refusals and error text. A package is always published before
    /// FetchCatalogAsync, since the catalog file exists only after Publish.
    /// </summary>
    public class StoreSiteTests : SiteSandbox
    {
        string Effect => Path.Combine(Temp, "effect.txt");

        /// <summary>Puts a package on the site and writes the catalog naming it.</summary>
        void Publish(string version, string text, string sha256 = null)
        {
            string pkg = DllPackage(Path.Combine(Site, "store", "packages", "hello-" + version + ".thlp"), "hello", version, text, Effect);
            // By default the hash is taken from the package just built, so it matches unless a
            // test passes its own.
            string sha = sha256 ?? Store.Sha256Hex(File.ReadAllBytes(pkg));
            File.WriteAllText(Path.Combine(Site, "store", "catalog.json"), "[{\"id\":\"hello\",\"name\":\"你好\",\"version\":\"" + version
                + "\",\"summary\":\"打个招呼\",\"category\":\"导出\",\"glyph\":\"好\",\"color\":\"#10B981\",\"community\":true,"
                + "\"author\":\"小李\",\"url\":\"packages/hello-" + version + ".thlp\",\"sha256\":\"" + sha + "\"}]");
        }

        [Fact]
        public async Task CatalogIsReadWithItsFieldsAndCountsFollowDownloads()
        {
            Publish("1.0.0", "v1");

            var c = Assert.Single(await Store.FetchCatalogAsync());
            Assert.Equal(new object[] { "hello", "你好", "1.0.0", "打个招呼", "导出", "好", "#10B981", true, "小李" },
                new object[] { c.Id, c.Name, c.Version, c.Summary, c.Category, c.Glyph, c.Color, c.IsCommunity, c.Author });
            // No installs yet, so the server reports no counts at all, not a zero for hello.
            Assert.Empty(await Store.FetchDownloadCountsAsync());

            await Store.InstallFromCatalogAsync(c);
            await Store.InstallFromCatalogAsync(c);

            // Each of the two installs downloads the package, so hello's count is 2.
            Assert.Equal(new Dictionary<string, long> { ["hello"] = 2 }, await Store.FetchDownloadCountsAsync());
        }

        [Fact]
        public async Task CatalogInstallRunsAndAnUpdateRunsAtOnceInTheSameProcess()
        {
            Publish("1.0.0", "v1");
            var m = await Store.InstallFromCatalogAsync((await Store.FetchCatalogAsync()).Single());
            Assert.Equal("1.0.0", m.Version);
            Store.AssignSlot("hello");
            Assert.Equal(Result.Succeeded, Click(new Slot01(), out _));
            Assert.Equal("v1", File.ReadAllText(Effect));

            // Republishing overwrites catalog.json with version 1.1.0 and a package whose command
            // writes "v2".
            Publish("1.1.0", "v2");
            var newer = (await Store.FetchCatalogAsync()).Single();
            Assert.True(Store.IsNewer(newer.Version, Store.List().Single().Manifest.Version));
            await Store.InstallFromCatalogAsync(newer);

            Assert.Equal("1.1.0", Store.List().Single().Manifest.Version);
            // The same slot now runs the new DLL within the same process, proven by "v2" in
            // Effect.
            Assert.Equal(Result.Succeeded, Click(new Slot01(), out _));
            Assert.Equal("v2", File.ReadAllText(Effect));
            // A trailing ".0" does not make a version newer.
            Assert.False(Store.IsNewer("1.1.0", "1.1.0.0"));
        }

        [Fact]
        public async Task MismatchedSha256IsRefusedAndInstallsNothing()
        {
            // The given hash does not match the published package, so the download must be
            // refused.
            Publish("1.0.0", "v1", sha256: new string('0', 64));

            var ex = await Assert.ThrowsAsync<InvalidDataException>(async () => await Store.InstallFromCatalogAsync((await Store.FetchCatalogAsync()).Single()));

            Assert.Contains("SHA256", Store.Describe(ex));
            Assert.Empty(Store.List());
        }

        [Fact]
        public async Task AFileUrlIsReadFromDiskWithItsPackagesBesideIt()
        {
            Publish("1.0.0", "v1");
            // Switches Store to a file: URI for Site, so the catalog is read from disk and the
            // package's relative url resolves beside it.
            PointStoreAt(new Uri(Site + "/").AbsoluteUri);

            var m = await Store.InstallFromCatalogAsync((await Store.FetchCatalogAsync()).Single());

            Assert.Equal("1.0.0", m.Version);
        }

        [Fact]
        public async Task ASiteThatDoesNotAnswerIsDescribed()
        {
            // Dispose also deletes Temp, so the directory is recreated and config.json rewritten
            // before the fetch.
            Dispose();  // the stand-in is stopped, so nothing listens on its port
            Directory.CreateDirectory(Temp);
            PointStoreAt(BaseUrl);

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => Store.FetchCatalogAsync());

            // Describe turns the connection failure into a message with this fixed prefix.
            Assert.StartsWith("无法连接网站：", Store.Describe(ex));
        }
    }
}
