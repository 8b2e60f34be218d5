using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

/// <summary>Stand-only auto-start gate, kept free of the view layer so it's unit-testable.</summary>
public static class IntercomAutoStart
{
    /// <summary>Whether <paramref name="v"/> should auto-start on entry: only the Stand role outside staff mode,
    /// not while loading, only when available and paired, not when the error is a missing media backend, and not
    /// after the user explicitly turned it off.</summary>
    public static bool Should(IntercomView v, bool turnedOffByUser) =>
        v is { Role: IcomRole.Point, Loading: false, Available: true, Mode: false, Pair: IntercomPairState.Paired }
        && v.Error != "media" && !turnedOffByUser;
}
