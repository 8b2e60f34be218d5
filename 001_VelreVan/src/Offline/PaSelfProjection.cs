using VelreVan.Api;
using VelreVan.Home;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>The self-carrier overlays: the cloud identity payloads keep their full
/// wire (answerDelay, source vocabulary — the sync still bounds answerDelay at 3..120 s); these
/// pure functions project the PBX's ACK-reported extension truth — applied values, pending
/// receipts, indeterminate receipts — over them, SELF ONLY, and leave the cloud value the pure
/// prefill base. The one division: SelfAllow applies ONLY to the signed-in
/// extension's OWN view; every other extension in a fetched batch is cloud-owned (never
/// inherited). Pure and total: any absent side keeps the
/// plain cloud pass-through, so a dead PBC line changes nothing.</summary>
public static class PaSelfProjection
{
    /// <summary>Per-extension DND control over the cloud value (answered-view path): applied =
    /// the PBX's `dnd` fact (value missing → the cloud bool), requested = open self:dnd intent.</summary>
    public static PhoneDndControl? Dnd(PhoneDndControl? b, PaOpsView? v)
    {
        // No view means the PBX side is absent, so the cloud control passes through unchanged.
        if (v is null)
            return b;
        PaOpIntent? mine = v.Open("self:dnd");
        // Without a PBX dnd fact and without an open intent there is nothing to overlay.
        if (v.Fact?.Dnd is null && mine is null)
            return b;
        // Precedence is PBX fact, then cloud value, then off.
        bool on = v.Fact?.Dnd ?? b?.On ?? false;
        // The open intent's requested value, its time in whole seconds (for example
        // 1_700_000_123_456 ms becomes 1_700_000_123), and pending come from the intent; without
        // an intent, a present fact clears the cloud request rather than echoing it.
        return new PhoneDndControl(on,
            mine is null ? v.Fact is not null ? null : b?.RequestedOn : mine.ArgsNode["dnd"]?.GetValue<bool>(),
            mine is not null ? mine.AtMs / 1_000 : b?.RequestedAt,
            mine is not null || (v.Fact is null && (b?.Pending ?? false)),
            v.Fact?.Dnd is not null || (b?.Supported ?? true));
    }

    /// <summary>Per-extension self pause, parallel form to DND (dnd-control addendum).</summary>
    public static PhoneSelfPause? Pause(PhoneSelfPause? b, PaOpsView? v)
    {
        if (v is null)
            return b;
        PaOpIntent? mine = v.Open("self:pause");
        // Same rule as Dnd: without a PBX pause fact and without an open intent, the cloud value
        // passes through.
        if (v.Fact?.Pause is null && mine is null)
            return b;
        bool paused = v.Fact?.Pause ?? b?.Paused ?? false;
        // AppliedAt is always taken from the cloud, since the PBX fact carries no time; a missing
        // base reads as 0.
        return new PhoneSelfPause(paused,
            mine is null ? v.Fact is not null ? null : b?.RequestedPaused : mine.ArgsNode["pause"]?.GetValue<bool>(),
            mine is not null ? mine.AtMs / 1_000 : b?.RequestedAt,
            b?.AppliedAt ?? 0,
            mine is not null || (v.Fact is null && (b?.Pending ?? false)),
            v.Fact?.Pause is not null || (b?.Supported ?? true));
    }

    /// <summary>The self-extension record's overlay (flat DND bool, presence-allowed flags,
    /// dedicated settings blocks): missing/null value = cloud, present-with-pending = the PBX
    /// fact (changed surfaces render the false-as-affirmation-cloud safe line, never a silent
    /// clear).</summary>
    public static PhoneMyExtension? Ext(PhoneMyExtension? e, PaOpsView? v)
    {
        if (e is null || v is null)
            return e;
        PhoneDndControl? dc = Dnd(e.DndControl, v);
        // The flat bool follows the fact first, then a settled control, and keeps the cloud bool
        // while a change is still pending.
        return e with
        {
            DndControl = dc, SelfPause = Pause(e.SelfPause, v),
            Dnd = v.Fact?.Dnd ?? (dc is not null && !dc.Pending ? dc.On : e.Dnd),
            PresenceAllow = Allow(e.PresenceAllow, v),
        };
    }

    /// <summary>The presence-allowed overlay: each flag exists only when BOTH sides concur — the
    /// merged client values feed the phone's preference-combination behavior, any direction of
    /// cloud/PBX disagreement means neither side gets its feature.</summary>
    public static PresenceAllowed? Allow(PresenceAllowed? cloud, PaOpsView? v)
    {
        // False on either side wins; otherwise a known value wins over null. For example, (true,
        // null) gives true, (null, false) gives false and (true, true) gives true.
        static bool? Both(bool? a, bool? bb) =>
            a == false || bb == false ? false : a is null ? bb : a;

        PresenceAllowed? p = v?.Fact?.Allow;
        // When only one side exists it is returned as is, so a missing PBX fact never removes the
        // cloud flags.
        if (p is null || cloud is null)
            return cloud ?? p;
        return new PresenceAllowed(
            Both(cloud.OnSite, p.OnSite),
            Both(cloud.Dnd, p.Dnd),
            Both(cloud.AutoAnswer, p.AutoAnswer));
    }

    /// <summary>The second overlay — the outbound resolvability truth this work was
    /// actually specced for: the PBC's self.defaultLine fact (or the open intent's requested
    /// value) wins over the cloud default exactly when that account is CHOOSABLE on the device;
    /// an unchoosable winner changes NOTHING (lines stay, the cloud default stays — the cloud
    /// no-better-surface backfill cannot reseat against this live result). Pure and total.</summary>
    public static PhoneMyLines? Lines(PhoneMyLines? l, PaOpsView? v)
    {
        if (l is null || v is null)
            return l;
        PaOpIntent? mine = v.Open("self:defaultLine");
        // An open intent's requested line outranks the applied PBX fact.
        string? via = mine is not null ? PaWire.Str(mine.ArgsNode, "defaultLine") : v.Fact?.DefaultLine;
        var lines = l.Lines;
        // A missing winner, the current default, a null line list, or a via that no line offers
        // all leave the record untouched.
        if (via is null || via == l.DefaultVia || lines?.All(x => x.Via != via) != false)
            return l;
        return l with
        {
            DefaultVia = via,
            Lines = lines.Select(x => x with { IsDefault = x.Via == via }).ToList(),
        };
    }
}
