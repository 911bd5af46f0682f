using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BrileVel.Core
{
    /// <summary>
    /// The catalog at launcher/catalog.json: the environment, the launcher's own update, the
    /// games and where fault reports go.
    /// </summary>
    [DataContract]
    public sealed class Catalog
    {
        [DataMember(Name = "env")] public string Env;
        [DataMember(Name = "launcher")] public LauncherEntry Launcher;
        [DataMember(Name = "games")] public List<GameEntry> Games;
        [DataMember(Name = "telemetry")] public TelemetryEntry Telemetry;
    }

    /// <summary>The Sentry-compatible DSNs fault reports are sent to; either may be absent.</summary>
    [DataContract]
    public sealed class TelemetryEntry
    {
        [DataMember(Name = "sentryDsn")] public string SentryDsn;
        [DataMember(Name = "bugslyDsn")] public string BugslyDsn;
    }

    /// <summary>
    /// Launcher manifest entry: an update for the launcher itself.
    /// </summary>
    [DataContract]
    public sealed class LauncherEntry
    {
        /// <summary>
        /// Field names follow the JSON keys through DataMember Name. Renaming a C# field is safe,
        /// but renaming a Name breaks reading existing manifests.
        /// </summary>
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "md5")] public string Md5;
    }

    /// <summary>
    /// A built-in game the launcher knows: where its manifest lives and where to find it.
    /// </summary>
    [DataContract]
    public sealed class GameEntry
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "folder")] public string Folder;
        [DataMember(Name = "dataDir")] public string DataDir;
        [DataMember(Name = "manifest")] public string Manifest;
        [DataMember(Name = "logo")] public string Logo;
        /// <summary>
        /// Background is the only member marked optional. The others default to required=false as
        /// well, so missing keys read as null or 0.
        /// </summary>
        [DataMember(Name = "background", IsRequired = false)] public string Background;
    }

    /// <summary>
    /// One game's manifest.
    /// </summary>
    [DataContract]
    public sealed class GameManifest
    {
        [DataMember(Name = "schema")] public int Schema;
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "blobBase")] public string BlobBase;
        [DataMember(Name = "totalSize")] public long TotalSize;
        [DataMember(Name = "files")] public List<ManifestFile> Files;
    }

    [DataContract]
    public sealed class ManifestFile
    {
        /// <summary>
        /// This is a relative path, checked by PathSafety.Resolve before any use.
        /// </summary>
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        /// <summary>
        /// This must be 32 lowercase hex characters to pass Validate.
        /// </summary>
        [DataMember(Name = "md5")] public string Md5;
    }
}
