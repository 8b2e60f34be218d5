using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;
using VelreVan.Cache;

namespace VelreVan.Ring;

/// <summary>Authority arbitration + SIP overlay: the PBX directory is primary for presentation;
/// the cloud only wins while its directory is freshly confirmed. SIP subscription presence is the
/// overlay inside the cloud view.</summary>
public static class SipPresence
{
    public const string SourcePbx = "pbx";
    public const string SourceCache = "cache";
    public const string SourceCloud = "cloud";

    /// <summary>The PBX rows, enriched from matching cloud rows (same extension and kind): a fresh
    /// cloud supplies its full call state, otherwise only its DND/paused presence is taken over.</summary>
    public static (PhoneDirectory Dir, string Source) PbxFirst(PaDirectoryView? pbx, PhoneDirectory? cloud, bool cloudFresh)
    {
        // Without a PBX view the cloud is passed through as is; with no cloud either, both the
        // directory and the source are null.
        if (pbx is null) return (cloud, cloud is null ? null : SourceCloud);
        var byExt = new Dictionary<string, PhoneDirectoryEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first cloud row per extension, so later duplicates are ignored.
        foreach (var c in cloud?.Items ?? []) byExt.TryAdd(c.Extension, c);
        var items = pbx.Snapshot.Items.Select(e =>
        {
            // Cloud data is only merged into a PBX row of the same kind; a kind mismatch leaves
            // the PBX row untouched.
            if (!byExt.TryGetValue(e.Extension, out var c) || c.Kind != e.Kind) return e;
            if (cloudFresh) return e with { Presence = c.Presence, InCall = c.InCall, Since = c.Since, Direction = c.Direction };
            // A stale cloud can still report DND or paused, because those are user choices rather
            // than live call state.
            if (c.Presence is not ("dnd" or "paused")) return e;
            return e with { Presence = c.Presence };
        }).ToList();
        // The cloud's other directory fields are kept and only its rows are replaced. The source
        // label reflects where the PBX snapshot came from.
        return (cloud is null ? new PhoneDirectory(items) : cloud with { Items = items }, pbx.FromCache ? SourceCache : SourcePbx);
    }

    /// <summary>Cloud directory freshness: the directory is not marked offline and its last
    /// confirmation is at most 30 s old.</summary>
    public static bool CloudFresh(PhoneDirectory? dir, FreshnessNote? note, long nowMs)
        => dir != null && dir.Live != false && note != null && note.Kind == FreshnessKind.Updated && note.AtMs is { } ms && nowMs - ms <= 30_000L;

    /// <summary>Own point of view on a person's SIP presence (pure): talking → in-call,
    /// ringing → `ringing` with direction, line closed → offline, free/open → free (or own DND).
    /// Nothing confirmed → null.</summary>
    public static PhoneDirectoryEntry View(PhoneDirectoryEntry e, SipLinePresence s)
    {
        // Only person rows carry line state; every other kind is returned unchanged.
        if (e.Kind != "person") return e;
        // Keeps the user's DND or paused choice, so a free line does not overwrite it.
        var dnd = e.Presence is "dnd" or "paused" ? e.Presence : null;
        return s.Dialog switch
        {
            SipLinePresence.Talking => dnd == "dnd"
                // DND stays visible even while talking.
                ? e with { Presence = "dnd", InCall = true, Since = null, Direction = null }
                : e with { Presence = "talking", InCall = true, Since = Iso(s.TalkingSinceMs), Direction = null },
            SipLinePresence.Ringing => e with
            {
                Presence = "ringing", InCall = false, Since = null,
                Direction = s.Direction switch { "initiator" => "out", "recipient" => "in", _ => null }
            },
            SipLinePresence.Free => s.Presence switch
            {
                SipLinePresence.Closed => Plain(e, "offline"),
                SipLinePresence.Open => Plain(e, dnd ?? SipLinePresence.Free),
                _ => null // subscription exists, nothing confirmed
            },
            _ => s.Presence == SipLinePresence.Closed ? Plain(e, "offline") : null
        };
    }

    private static PhoneDirectoryEntry Plain(PhoneDirectoryEntry e, string presence)
        => e with { Presence = presence, InCall = false, Since = null, Direction = null };

    /// <summary>
    /// Round-trip ISO 8601 in UTC; an unknown start stays null instead of becoming the epoch.
    /// </summary>
    private static string? Iso(long? ms) => ms is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).ToString("O");

    /// <summary>True line state on the cloud view: unless the cloud is fresh, SIP owns the
    /// non-own person rows as long as at least one watched line has usable knowledge.</summary>
    public static (PhoneDirectory Dir, bool SipLed) Overlay(
        PhoneDirectory dir,
        bool cloudFresh,
        IReadOnlyDictionary<string, SipLinePresence> sip)
    {
        // One usable line is enough to hand ownership to SIP. Otherwise the whole directory would
        // turn "unknown" before any subscription answered.
        if (cloudFresh || !sip.Values.Any(l => l.Usable)) return (dir, false);
        var items = dir.Items.Select(e =>
        {
            // The user's own row is never overlaid; it is not derived from the user's own
            // subscriptions.
            if (e.Kind != "person" || e.Me) return e;
            // rows without usable SIP knowledge show as unknown
            return sip.TryGetValue(e.Extension, out var l) && View(e, l) is { } v ? v : Plain(e, "unknown");
        }).ToList();
        return (dir with { Items = items }, true);
    }
}
