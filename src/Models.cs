/*
 * The data the host reads and writes as JSON: an installed plugin and its manifest, a store catalog
 * entry, a host release from host.json and the pending-update marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace GALRANO.Host
{
    /// <summary>插件包根目录里的 manifest.json。</summary>
    public sealed class Manifest
    {
        /// <summary>
        /// Every string here defaults to empty, so a key absent from manifest.json reads as ""
        /// rather than null; Store.InstallPackage then refuses an empty id or a blank entry.
        /// </summary>
        [JsonPropertyName("id")]          public string Id          { get; set; } = "";
        [JsonPropertyName("name")]        public string Name        { get; set; } = "";
        [JsonPropertyName("version")]     public string Version     { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("category")]    public string Category    { get; set; } = "";
        [JsonPropertyName("glyph")]       public string Glyph       { get; set; } = "";
        [JsonPropertyName("color")]       public string Color       { get; set; } = "";
        /// <summary>
        /// An absent hostApi key leaves 1.
        /// </summary>
        [JsonPropertyName("hostApi")]     public int    HostApi     { get; set; } = 1;
        /// <summary>DLL 插件是 IExternalCommand 的完整类名，Python 插件是 .py 脚本的相对路径。</summary>
        [JsonPropertyName("entry")]       public string Entry       { get; set; } = "";

        /// <summary>
        /// Only the suffix decides, ignoring case: "tools/run.PY" is a Python entry, while
        /// "Acme.Tools.Cmd" is taken as a DLL command class; JsonIgnore keeps this out of the JSON.
        /// </summary>
        [JsonIgnore] public bool IsPython => Entry.EndsWith(".py", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>装在 Store.PluginsDir\&lt;id&gt; 下的一个插件。DLL 插件的程序集是 &lt;id&gt;.dll。</summary>
    public sealed class Installed
    {
        /// <summary>
        /// Not read from JSON: Store.List fills Manifest and Dir from each plugin folder and
        /// Enabled from the disabled list in state.json.
        /// </summary>
        public Manifest Manifest { get; set; }
        public string Dir { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Needs Manifest set; for Dir ...\plugins\tool-a and id tool-a it gives
        /// ...\plugins\tool-a\tool-a.dll.
        /// </summary>
        public string DllPath => Path.Combine(Dir, Manifest.Id + ".dll");
    }

    /// <summary>商店目录（catalog.json）里的一项；Url 可以相对于目录地址。</summary>
    public sealed class CatalogItem
    {
        [JsonPropertyName("id")]        public string Id          { get; set; } = "";
        [JsonPropertyName("name")]      public string Name        { get; set; } = "";
        [JsonPropertyName("version")]   public string Version     { get; set; } = "";
        [JsonPropertyName("summary")]   public string Summary     { get; set; } = "";
        [JsonPropertyName("category")]  public string Category    { get; set; } = "";
        [JsonPropertyName("glyph")]     public string Glyph       { get; set; } = "";
        [JsonPropertyName("color")]     public string Color       { get; set; } = "";
        /// <summary>
        /// The JSON key is "community"; when it is absent the value is false.
        /// </summary>
        [JsonPropertyName("community")] public bool   IsCommunity { get; set; }
        [JsonPropertyName("author")]    public string Author      { get; set; } = "";
        /// <summary>
        /// Store.InstallFromCatalogAsync resolves this against CatalogUrl and refuses the package
        /// when Sha256 is blank or differs, trimmed and ignoring case, from the download's digest.
        /// </summary>
        [JsonPropertyName("url")]       public string Url         { get; set; } = "";
        [JsonPropertyName("sha256")]    public string Sha256      { get; set; } = "";
    }

    /// <summary>host.json：最新宿主版本，每份构建（net472 …）一个更新包。</summary>
    public sealed class HostRelease
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("notes")]   public string Notes   { get; set; } = "";
        /// <summary>
        /// Keyed by build name; the tests publish a single "net472" entry, and a release whose only
        /// key is "net8" is refused with a message naming net472.
        /// </summary>
        [JsonPropertyName("assets")]  public Dictionary<string, HostAsset> Assets { get; set; } = new Dictionary<string, HostAsset>();
    }

    public sealed class HostAsset
    {
        [JsonPropertyName("url")]    public string Url    { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>updates\pending.json：已下载、等 Revit 退出后安装的宿主更新。</summary>
    public sealed class PendingUpdate
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("build")]   public string Build   { get; set; } = "";
        /// <summary>
        /// The folder holding the unpacked update; the cleanup tests write only version and
        /// staging, leaving the other keys empty.
        /// </summary>
        [JsonPropertyName("staging")] public string Staging { get; set; } = "";
        [JsonPropertyName("created")] public string Created { get; set; } = "";
    }

    /// <summary>Store.Root 下的 config.json；缺省的地址都是官网。</summary>
    public sealed class StoreConfig
    {
        /// <summary>
        /// Store.LoadConfig uses these when config.json is missing or a key is absent from it.
        /// </summary>
        [JsonPropertyName("catalogUrl")]    public string CatalogUrl    { get; set; } = "https://gartafen.com/store/catalog.json";
        [JsonPropertyName("countsUrl")]     public string CountsUrl     { get; set; } = "https://gartafen.com/store/downloads";
        [JsonPropertyName("hostUpdateUrl")] public string HostUpdateUrl { get; set; } = "https://gartafen.com/host/host.json";
    }
}
