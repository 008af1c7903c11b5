using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace JalteTec.RustPlus
{
    // BattleMetrics politeness limiter: one shared gate that caps calls per
    // minute, keeps a minimum spacing between admitted calls, and holds all
    // calls back during a cool-down after a 429.
    public static class BmLimiter
    {
        /// <summary>
        /// Fields are public and read at call time; values below 1 are treated as a budget of one
        /// call.
        /// </summary>
        public static int MaxPerMinute = 40;
        public static int MinSpacingMs = 250; // minimum spacing between admitted calls
        public static int DefaultBackoffSeconds = 60; // when a 429 carries no Retry-After delta

        private static readonly object sync = new object();
        private static readonly Queue<long> stamps = new Queue<long>(); // recent call timestamps
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts far in the past so the first call is never delayed by spacing.
        /// </summary>
        private static long last = -1000000; // ms of last admitted call (far past)
        private static long backoffUntil;    // ms threshold while a 429 cool-down holds

        // Claims a slot, or false while a 429 cool-down holds OR the per-minute
        // budget is spent. On success waitMs is how long the caller should wait
        // before sending so that admitted calls keep the minimum spacing.
        public static bool TryAcquire(out int waitMs)
        {
            lock (sync)
            {
                waitMs = 0;
                long now = clock.ElapsedMilliseconds;
                // During a cool-down nothing is admitted or recorded, so the per-minute budget is
                // untouched.
                if (now < backoffUntil) return false;
                while (stamps.Count > 0 && now - stamps.Peek() >= 60000) stamps.Dequeue();
                // Stamps age out after a full 60 s window, so the budget is a sliding minute
                // rather than a calendar minute.
                if (stamps.Count >= Math.Max(1, MaxPerMinute)) return false;
                // Spacing chains from the last reserved slot, not from now: three calls at t=0 get
                // slots 0, 250 and 500 ms, so waits are 0, 250 and 500.
                long slot = Math.Max(now, last + Math.Max(0, MinSpacingMs));
                waitMs = (int)(slot - now);
                last = slot;
                // The future slot time is recorded, so a reserved call counts toward the minute
                // from its scheduled moment.
                stamps.Enqueue(slot);
                return true;
            }
        }

        // Starts (or extends) a cool-down: a positive delta is used, capped at
        // 600 seconds; otherwise DefaultBackoffSeconds applies.
        public static void Backoff(int seconds)
        {
            // Zero or negative input uses the default; 900 becomes 600.
            int s = seconds > 0 ? Math.Min(seconds, 600) : DefaultBackoffSeconds;
            lock (sync)
            {
                long until = clock.ElapsedMilliseconds + s * 1000L;
                // Only extends: a shorter later backoff never cuts an active cool-down.
                if (until > backoffUntil) backoffUntil = until;
            }
        }
        public static int BackoffRemainingSeconds()
        {
            lock (sync)
            {
                long r = backoffUntil - clock.ElapsedMilliseconds;
                // Rounds up, so 1 ms left reports 1 second rather than 0.
                return r <= 0 ? 0 : (int)((r + 999) / 1000);
            }
        }

        // Test / reset hook.
        public static void Reset()
        {
            lock (sync) { stamps.Clear(); backoffUntil = 0; last = -1000000; }
        }
    }
}
