using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrileVel.Core
{
    /// <summary>
    /// JSON for the [DataContract] types: the catalog, manifests and the install state.
    /// </summary>
    public static class Json
    {
        public static T Parse<T>(string text)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public static string Write<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Writes a sibling temp file, then swaps it in, so a crash mid-write never leaves a
        /// truncated file behind.
        /// </summary>
        public static void WriteFileAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
