/*
 * Reports the current user as busy from a directory snapshot only when it is not marked not live,
 * at most TrustMs old, and fetched after a locally ended call.
 */
using VelreVan.Api;

namespace VelreVan.Tasks;

public static class TaskBusy
{
    static readonly HashSet<string> Busy = new(StringComparer.Ordinal) { "talking", "ringing" };

    public const long TrustMs = 30_000;

    public static bool Presence(PhoneDirectory? dir, long fetchedAtMs, long nowMs, long localEndedAtMs = 0) =>
        dir != null
        && dir.Live != false
        && fetchedAtMs > 0 && nowMs - fetchedAtMs <= TrustMs && fetchedAtMs > localEndedAtMs
        && dir.Items.Any(e => e.Me && (Busy.Contains(e.Presence) || e.InCall == true));
}
