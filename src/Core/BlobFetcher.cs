using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace BrileVel.Core
{
    /// <summary>
    /// Fetches one CDN blob (gzip-compressed on the wire) end-to-end: downloads to &lt;target&gt;.part
    /// while streaming the GUNZIPPED bytes through an MD5, then — only on an exact size+MD5 match
    /// against the *uncompressed* manifest hash — moves the part to &lt;target&gt;. Every failure
    /// path (cancel / truncation / MD5 mismatch / network drop) leaves no partial or corrupt
    /// &lt;target&gt; behind, and retries start from scratch.
    /// </summary>
    public static class BlobFetcher
    {
        /// <summary>
        /// Each attempt downloads the whole blob again from the first byte. Nothing is resumed from
        /// the previous .part file.
        /// </summary>
        public const int MaxAttempts = 3;
        public const string DefaultBlobBase = "launcher/blobs/";

        /// <param name="onBytes">Called with the cumulative UNCOMPRESSED byte count since the start of this call.</param>
        public static void Fetch(ICdnSource cdn, string blobBase, string md5, long size, string label,
                                 string target, Action<long> onBytes, CancellationToken ct)
        {
            // The object name is the uncompressed MD5 plus ".gz". An empty blobBase falls back to
            // DefaultBlobBase.
            var rel = (string.IsNullOrEmpty(blobBase) ? DefaultBlobBase : blobBase) + md5 + ".gz";
            var part = target + ".part";
            Exception last = null;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // This is checked between attempts, so a cancel that arrives during a retry stops
                // before a new request is sent.
                ct.ThrowIfCancellationRequested();
                // Progress is cumulative over the WHOLE blob, so a retry must restart it
                // explicitly — otherwise the bar shows weird jumps on a transient failure.
                if (onBytes != null) onBytes(0);
                try
                {
                    string md5Hex;
                    long got = 0;
                    using (var network = cdn.Open(rel, false, ct))
                    using (var gz = new GZipStream(network, CompressionMode.Decompress))
                    using (var hasher = MD5.Create())
                    using (var fo = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                    {
                        var buf = new byte[1 << 16];
                        int n;
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            fo.Write(buf, 0, n);
                            // Hashes the decompressed bytes, because the manifest MD5 describes
                            // the file as stored on disk, not the gzip stream.
                            hasher.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            if (onBytes != null) onBytes(got);
                        }
                        // Finalizing with zero bytes completes the hash without adding data.
                        // Hasher.Hash can only be read after this call.
                        hasher.TransformFinalBlock(buf, 0, 0);
                        md5Hex = Hash.ToHex(hasher.Hash);
                    }
                    // Size and hash must both match. A short stream that happens to decompress
                    // cleanly still fails on size.
                    if (got != size || md5Hex != md5)
                        throw new InvalidDataException(string.Format(
                            "{0}: tải về lệch (size {1}/{2}, md5 {3})", label, got, size, md5Hex));
                    // Everything verified — only now does target come into existence.
                    FileOps.DeleteIfExists(target);
                    // File.Move fails if the destination exists, which is why any existing target
                    // is deleted first.
                    File.Move(part, target);
                    return;
                }
                catch (OperationCanceledException) { FileOps.TryDelete(part); throw; }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is HttpRequestException)
                {
                    last = ex;
                    FileOps.TryDelete(part);
                    // retry from scratch
                }
            }
            // Thrown only after all MaxAttempts attempts have failed. The last failure is kept as
            // the inner exception.
            throw new IOException("Tải thất bại sau " + MaxAttempts + " lần: " + label + " — " + (last != null ? last.Message : ""), last);
        }
    }
}
