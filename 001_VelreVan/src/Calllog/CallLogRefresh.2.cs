using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;

namespace VelreVan.Calllog
{
    /// <summary>Aktualisierung der Anrufliste.</summary>
    public static class CallLogRefresh
    {
        /// <summary>Alter, von dem an eine Anrufliste als veraltet gilt.</summary>
        public const long StaleMs = 30_000;

        /// <summary>Toleranz gegenüber der Zeit, zu der die Anrufliste geholt wurde.</summary>
        public const long SlackMs = 20_000;

        /// <summary>Das Alter, über dem ein örtlicher Anruf nicht mehr abgewartet wird.</summary>
        public const long MaxAgeMs = 600_000;

        /// <summary>
        /// Never fetched counts as stale; e.g. fetched at 0, now 30000 is already stale.
        /// </summary>
        public static bool Stale(long? fetchedAtMs, long nowMs) =>
            fetchedAtMs is not { } f || nowMs - f >= StaleMs;

        /// <summary>Die örtlichen Anrufe, die in der zuletzt geholten Anrufliste noch fehlen.</summary>
        public static IReadOnlyList<LocalCall> Waiting(IReadOnlyList<LocalCall> local,
            IReadOnlyList<PhonePbxLogEntry> server, long? fetchedAtMs, long nowMs)
        {
            // Before the first fetch nothing is awaited.
            if (fetchedAtMs is not { } fetched) return Array.Empty<LocalCall>();
            // Only calls that ended at most 20 s before the fetch and at most 10 minutes ago are
            // still awaited.
            return LocalLogMerge.Unmatched(local, server, true)
                .Where(l => l.EndMs >= fetched - SlackMs && nowMs - l.EndMs <= MaxAgeMs)
                .ToList();
        }

        /// <summary>
        /// Liefert die Wartezeit bis zum nächsten Abruf; <c>null</c>, wenn keiner mehr nötig ist.
        /// </summary>
        public static long? NextFollowInMs(IReadOnlyList<LocalCall> waiting, long? fetchedAtMs, long nowMs)
        {
            if (waiting.Count == 0) return null;
            var endMs = waiting.Max(l => l.EndMs);
            // Without a fetch time the first delay always qualifies; halving avoids overflow when
            // adding 1000.
            var fetched = fetchedAtMs ?? long.MinValue / 2;
            foreach (var delay in FollowDelaysMs)
                if (endMs + delay > fetched + 1000) return Math.Max(0, endMs + delay - nowMs);
            return null;
        }

        public static readonly IReadOnlyList<long> FollowDelaysMs = [3000L, 10000L, 30000L, 60000L];
    }
}
