using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace BrileVel.Core
{
    /// <summary>
    /// What the launcher installed into one game folder, kept in the folder's private
    /// .melsatec folder (PathSafety keeps manifests out of it).
    /// </summary>
    [DataContract]
    public sealed class InstallState
    {
        public const string FileName = "state.json";

        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "dataDir")] public string DataDir;
        [DataMember(Name = "files")] public List<StateFile> Files;

        public static string PathOf(string gameDir)
        {
            return Path.Combine(gameDir, ".melsatec", FileName);
        }

        /// <summary>The saved state, or an empty one when there is none or it can't be read.</summary>
        public static InstallState Load(string gameDir)
        {
            try
            {
                string path = PathOf(gameDir);
                if (File.Exists(path)) return Json.Parse<InstallState>(File.ReadAllText(path)) ?? new InstallState();
            }
            catch (Exception) { }
            return new InstallState();
        }

        public void Save(string gameDir)
        {
            Json.WriteFileAtomic(PathOf(gameDir), Json.Write(this));
        }

        /// <summary>Recorded files by manifest path, matched without regard to case.</summary>
        public Dictionary<string, StateFile> ToLookup()
        {
            var map = new Dictionary<string, StateFile>(StringComparer.OrdinalIgnoreCase);
            if (Files != null)
                foreach (StateFile f in Files)
                    if (f != null && !string.IsNullOrEmpty(f.Path)) map[f.Path] = f;
            return map;
        }
    }

    /// <summary>One installed file as last hashed: UpdatePlanner trusts Md5 while size and mtime match.</summary>
    [DataContract]
    public sealed class StateFile
    {
        [DataMember(Name = "path")] public string Path;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "mtime")] public long MtimeUtcTicks;
        [DataMember(Name = "md5")] public string Md5;
    }
}
