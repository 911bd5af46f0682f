using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace BrileVel.Core
{
    /// <summary>
    /// Resolves "&lt;relative path&gt;" against an ordered list of CDN bases with failover.
    /// A base that produced a good response becomes "preferred", so later downloads go
    /// straight to it instead of re-probing the dead one on every file.
    /// </summary>
    public sealed class CdnClient : ICdnSource
    {
        private readonly List<string> _bases;
        private readonly HttpClient _http;
        private int _preferred;
        public IReadOnlyList<string> Bases { get { return _bases; } }
        // Time from sending the request to receiving the RESPONSE HEADERS (not the body —
        // responses stream). Beyond that the mirror is treated as broken → failover.
        public static readonly TimeSpan DefaultHeaderTimeout = TimeSpan.FromSeconds(15);
        // Max silence between body chunks once flowing.
        public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(30);
        public TimeSpan HeaderTimeout { get; private set; }
        public TimeSpan StallTimeout { get; private set; }
        // Who the next mirrored download starts with.
        public int PreferredIndex { get { return Thread.VolatileRead(ref _preferred); } }

        public CdnClient(IEnumerable<string> bases)
            : this(bases, new HttpClientHandler(), DefaultHeaderTimeout, DefaultStallTimeout) { }

        // Seam for tests: inject a handler + short timeouts.
        public CdnClient(IEnumerable<string> bases, HttpMessageHandler handler, TimeSpan headerTimeout, TimeSpan stallTimeout)
        {
            // Blank entries are dropped and every base is given a trailing slash, so base +
            // relative path always joins with exactly one "/".
            _bases = new List<string>();
            foreach (var b in bases)
            {
                if (string.IsNullOrWhiteSpace(b)) continue;
                var trimmed = b.Trim();
                _bases.Add(trimmed.EndsWith("/") ? trimmed : trimmed + "/");
            }
            // Failing here means Open can always take a modulo by a non-zero count.
            if (_bases.Count == 0) throw new ArgumentException("Không có địa chỉ CDN nào.");
            HeaderTimeout = headerTimeout;
            StallTimeout = stallTimeout;
            // Per-attempt timeout goes on SendAsync via a cancellation token; the
            // client-level timeout must be OFF or it would also kill an active body stream.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("FensaNia/1.0");
        }

        public static IEnumerable<string> SplitBases(string joined)
        {
            if (string.IsNullOrEmpty(joined)) yield break;
            // Bases may be separated by "|" or spaces. Empty pieces from repeated separators are
            // skipped.
            foreach (var part in joined.Split(new[] { '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                yield return part;
        }

        /// <summary>
        /// Tries each base — starting at the last one that worked — until one responds 200.
        /// noCache appends a timestamp + no-cache header (mirror revalidation bypass).
        /// The caller owns the returned stream. Throws IOException if all bases fail.
        ///
        /// HEADERS must arrive within HeaderTimeout (else fall over to the next mirror), and
        /// the body is wrapped in a stream guard that aborts the socket if bytes stop flowing
        /// for StallTimeout.
        /// </summary>
        public Stream Open(string relPath, bool noCache, CancellationToken ct)
        {
            Exception last = null;
            // Read once, so a concurrent change to the preferred mirror can't make this loop visit
            // a mirror twice or skip one.
            int start = PreferredIndex;
            for (int k = 0; k < _bases.Count; k++)
            {
                // The search wraps around from the preferred mirror. For example, with 3 bases and
                // start 2, the order is 2, 0, 1.
                int idx = (start + k) % _bases.Count;
                string url = _bases[idx] + relPath.TrimStart('/');
                // The tick value makes each no-cache URL unique, so an intermediate cache can't
                // serve a stale copy.
                if (noCache) url += (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
                using (var link = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Timer armed BEFORE the request.
                    link.CancelAfter(HeaderTimeout);
                    try
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, url);
                        if (noCache) req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                        var resp = _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, link.Token).GetAwaiter().GetResult();
                        // Any status other than 200, including redirects and 206, counts as a
                        // mirror failure and moves on to the next base.
                        if (resp.StatusCode != HttpStatusCode.OK)
                        {
                            last = new IOException(url + " → HTTP " + (int)resp.StatusCode);
                            resp.Dispose();
                            continue;
                        }
                        // The mirror becomes preferred as soon as its headers are OK, before any
                        // body bytes have been checked.
                        Thread.VolatileWrite(ref _preferred, idx);
                        var body = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                        int mirror = idx;
                        // The body guard gets the caller's ct, so cancellation still propagates;
                        // the header timer is released here so it can't fire mid-download.
                        return new StallGuardStream(body, resp, StallTimeout, ct, () => Demote(mirror));
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw; // user cancel — not a mirror failover
                    }
                    catch (OperationCanceledException)
                    {
                        last = new IOException(url + " → không phản hồi sau " + HeaderTimeout.TotalSeconds.ToString() + " giây");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        continue;
                    }
                }
            }
            throw new IOException("Không tải được " + relPath + ": " + (last != null ? last.Message : "?"), last);
        }

        // A mirror that dies mid-body is demoted only while it is still the preferred
        // one — a concurrent success elsewhere must not be clobbered back.
        private void Demote(int idx)
        {
            // Moves the preference to the next mirror only if it still points at the failed one.
            // If another thread has already chosen a different mirror, nothing changes.
            Interlocked.CompareExchange(ref _preferred, (idx + 1) % _bases.Count, idx);
        }

        public static string ReadText(ICdnSource src, string relPath, CancellationToken ct)
        {
            // Uses noCache so text files such as manifests are revalidated with the mirror instead
            // of coming from a cache.
            using (var s = src.Open(relPath, true, ct))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }
    }
}
