using System;

namespace BrileVel.Core
{
    /// <summary>
    /// The background update watch, as a pure decision: when the next check is due, and whether
    /// the remote version differs from the known one.
    /// </summary>
    public sealed class UpdateWatch
    {
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan DefaultActivateInterval = TimeSpan.FromSeconds(30);

        private readonly TimeSpan _interval;
        private readonly TimeSpan _activateInterval;
        private DateTime _lastUtc;

        public UpdateWatch(DateTime nowUtc) : this(nowUtc, DefaultInterval, DefaultActivateInterval) { }

        /// <summary>
        /// Two cadences: a shorter one while the window is foregrounded, and the regular interval
        /// while it is in the background.
        /// </summary>
        public UpdateWatch(DateTime nowUtc, TimeSpan interval, TimeSpan activateInterval)
        {
            _interval = interval;
            _activateInterval = activateInterval;
            _lastUtc = nowUtc;
        }

        /// <summary>True when a non-empty remote version differs from the known one.</summary>
        public static bool RemoteChanged(string knownVersion, string remoteVersion)
        {
            // An empty or missing remote version counts as no change, so a failed fetch never
            // triggers an update.
            if (string.IsNullOrEmpty(remoteVersion)) return false;
            return !string.Equals(knownVersion, remoteVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// True once enough has passed since the last real check — sooner still while foregrounded
        /// (`activated`). A backwards step (wall clock set back) reads as due, not as "never".
        /// </summary>
        public bool Due(DateTime nowUtc, bool activated)
        {
            // The subtraction assumes both times are UTC. Mixing kinds would shift the result by
            // the UTC offset.
            TimeSpan elapsed = nowUtc - _lastUtc;
            // A clock moved backwards makes the check due now, rather than waiting for the clock
            // to catch up.
            if (elapsed < TimeSpan.Zero) return true;
            return elapsed >= (activated ? _activateInterval : _interval);
        }

        /// <summary>
        /// Only a completed check should reset the timer. Calling this on a failed check postpones
        /// the retry by a full interval.
        /// </summary>
        public void MarkChecked(DateTime nowUtc)
        {
            _lastUtc = nowUtc;
        }
    }
}
