/*
 * Provides the shared fixtures for the tests: FakeCdn is the HttpMessageHandler behind every
 * CdnClient the tests build, and it serves gzip blobs stored under their md5 while logging each
 * request path. Temp hands out fresh folders, and Repo finds the repository by its stubs folder,
 * puts the stub tools on PATH, compiles the StandinGame source with mcs, and polls files for
 * expected text. Test parallelization is turned off for the whole assembly because tests share
 * process-wide state: PATH, environment variables, the registry and the launcher exe itself.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrileVel.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaNia.Tests
{
    /// <summary>An in-process CDN: files by relative path, with a request log and a stalled, dead or resetting base.</summary>
    public sealed class FakeCdn : HttpMessageHandler
    {
        /// <summary>
        /// Keys are URI paths with the leading slash removed, for example blobBase + md5 + ".gz".
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>
        /// Each is compared to the request's Host. Left null, no host matches, and every request is
        /// served normally.
        /// </summary>
        public string DeadHost, StallHost, ResetHost;

        public CdnClient Client(params string[] bases)
        {
            // With no bases given, the client uses a single base on cdn.test. Passing this handler
            // routes all of its HTTP traffic to SendAsync.
            return new CdnClient(bases.Length > 0 ? bases : new[] { "http://cdn.test/" }, this, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(300));
        }

        /// <summary>Publishes a game version: each (path, text) as a gzip blob, and its manifest.</summary>
        public GameManifest Publish(string version, params string[] pathsAndTexts)
        {
            // The arguments alternate path and text, and pathsAndTexts[0] is taken as the exe. An
            // odd count would make the loop read past the end at i + 1.
            var m = new GameManifest { Id = "g", Version = version, Exe = pathsAndTexts[0], BlobBase = "b/", Files = new System.Collections.Generic.List<ManifestFile>() };
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                // Size is the UTF-8 byte count of the text, so "map a" gives 5.
                m.Files.Add(new ManifestFile { Path = pathsAndTexts[i], Size = data.Length, Md5 = Blob("b/", data) });
            }
            return m;
        }

        /// <summary>Stores data gzipped at blobBase + md5 + ".gz"; returns the md5.</summary>
        public string Blob(string blobBase, byte[] data)
        {
            string md5 = Hash.ToHex(MD5.Create().ComputeHash(data));
            var gz = new MemoryStream();
            // The GZipStream must be disposed before ToArray so its trailer is written. ToArray
            // still works on the closed MemoryStream.
            using (var z = new GZipStream(gz, CompressionMode.Compress)) z.Write(data, 0, data.Length);
            // The same content always maps to the same key, so republishing an unchanged file
            // overwrites the blob with identical bytes.
            Files[blobBase + md5 + ".gz"] = gz.ToArray();
            return md5;
        }

        public int Count(string prefix)
        {
            int n = 0;
            // Scans every request logged since construction, including ones answered with 404 or
            // 502.
            foreach (string r in Requests) if (r.StartsWith(prefix)) n++;
            return n;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri.AbsolutePath.TrimStart('/');
            // The request is logged before the dead-host and missing-file checks, so failed
            // requests count too.
            Requests.Enqueue(path);
            if (request.RequestUri.Host == DeadHost) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway));
            byte[] body;
            if (!Files.TryGetValue(path, out body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            // The stall and reset behaviours only apply to paths that exist. A dead host is
            // answered with BadGateway before the lookup.
            Stream s = request.RequestUri.Host == StallHost ? new StallingStream()
                : request.RequestUri.Host == ResetHost ? (Stream)new ResettingStream() : new MemoryStream(body);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(s) });
        }

        private sealed class StallingStream : MemoryStream
        {
            /// <summary>
            /// A synchronous read blocks the thread forever, so only a timeout or cancellation
            /// elsewhere can end it.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { Thread.Sleep(Timeout.Infinite); return 0; }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            {
                // The continuation runs even when ct cancels the delay, so a cancelled read
                // completes with 0 bytes rather than as a cancelled task.
                return Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => 0);
            }
        }

        private sealed class ResettingStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count) { throw new IOException("connection reset"); }
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            {
                // Returns an already faulted task, so the first async read fails at once.
                return Task.FromException<int>(new IOException("connection reset"));
            }
        }
    }

    public static class Temp
    {
        public static string Dir()
        {
            // A GUID cut to 8 hex characters keeps folder names short while remaining unique
            // between tests.
            string d = Path.Combine(Path.GetTempPath(), "fensania-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

namespace FensaNia.Tests
{
    public static class Repo
    {
        public static string Root
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        /// <summary>Puts stubs/bin (explorer.exe, powershell.exe) on this process's PATH, as the README's start does.</summary>
        public static void StubsOnPath()
        {
            string bin = Path.Combine(Root, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The StartsWith check keeps repeated calls from prepending the same folder again.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        /// <summary>Compiles the stand-in game of stubs/ with Mono's mcs.</summary>
        public static void StandinGame(string exe)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The -out: argument is quoted as a whole so paths with spaces survive. The exit code
            // is not read, and the File.Exists assert below is the only check.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mcs",
                "-nologo \"-out:" + exe + "\" \"" + Path.Combine(Root, "stubs", "game", "StandinGame.cs") + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            Assert.True(File.Exists(exe));
        }

        public static string WaitForFile(string path, string needle)
        {
            // 200 polls at 50 ms each give roughly ten seconds before the TimeoutException.
            for (int i = 0; i < 200; i++)
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    if (text.Contains(needle)) return text;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(path + " never held " + needle);
        }
    }
}
