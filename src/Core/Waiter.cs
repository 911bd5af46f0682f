using System;
using System.Diagnostics;
using System.Threading;

namespace BrileVel.Core
{
    /// <summary>
    /// A poll loop with a deadline: checks a condition until it holds, the timeout passes, or the
    /// token is cancelled.
    /// </summary>
    public static class Waiter
    {
        /// <returns>true = done was observed true; false = the deadline passed with it still false.</returns>
        public static bool WaitUntil(Func<bool> done, TimeSpan timeout, TimeSpan poll, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            for (;;)
            {
                // The condition is tested before the deadline, so a zero timeout still checks
                // once.
                if (done()) return true;
                if (sw.Elapsed >= timeout) return false;
                // WaitOne returns true only when the token is cancelled. That throws
                // OperationCanceledException instead of returning false.
                if (ct.WaitHandle.WaitOne(poll)) ct.ThrowIfCancellationRequested();
            }
        }
    }
}
