using Garvora.Voip.Rtc;

namespace VelreVan.Intercom;

/// <summary>
/// The pure half of page/voip_solo.js: device pairing, state-KEY derivation,
/// hint and note keys, gesture visibility — NO page, NO WebView, NO side
/// effect.
/// </summary>
public static class SoloRules
{
    /// Echo-class misses from which the redirection hint appears.
    public const int EchoHintFrom = 3;

    /// Whether the two chosen outputs resolve to physically distinct devices,
    /// and whether, on top of that, the two chosen inputs do as well.
    public static (bool PeerPlaying, bool MePhone) Presence(
        IReadOnlyList<AudioDevice> devices, SoloDeviceChoice c)
    {
        AudioDevice? rm = Resolve(devices, "output", c.MeOut);
        AudioDevice? rg = Resolve(devices, "output", c.GuestOut);
        // An output that no longer resolves counts as not playing.
        bool playing = rm != null && rg != null && Phys(rm) != Phys(rg);
        AudioDevice? im = Resolve(devices, "input", c.MeIn);
        AudioDevice? ig = Resolve(devices, "input", c.GuestIn);
        // Requires distinct outputs first; distinct inputs alone never count.
        bool mePhone = playing && im != null && ig != null && Phys(im) != Phys(ig);
        return (playing, mePhone);
    }

    /// A non-empty id selects the row with that id of the given kind (null if
    /// it is gone); an empty id selects the "default" row, else the first row.
    public static AudioDevice? Resolve(IReadOnlyList<AudioDevice> devices, string kind, string? id)
    {
        var rows = devices.Where(d => d.Kind == kind).ToList();
        // An explicit id that has disappeared yields null rather than falling back to the default
        // row.
        if (id is { Length: > 0 }) return rows.FirstOrDefault(d => d.Id == id);
        // No rows of that kind yields null.
        return rows.FirstOrDefault(d => d.Id == "default") ?? rows.FirstOrDefault();
    }

    /// <summary>
    /// The prefixes keep a group value from matching a bare id. Two rows with the same Group are
    /// one physical device even when their ids differ.
    /// </summary>
    private static string Phys(AudioDevice d) =>
        string.IsNullOrEmpty(d.Group) ? "i:" + d.Id : "g:" + d.Group;

    /// The driving state's KEY: no headset (or an infeasible plan) first,
    /// then the speaker, then who is talking. Null = nothing to voice yet.
    public static string? StateKey(SoloView? v, SoloCaps caps)
    {
        if (!caps.Headset) return "CtrSoNoHeadset";
        // An infeasible plan is voiced as no headset even when a headset is present.
        if (v?.Plan is { Ok: false }) return "CtrSoNoHeadset";
        // A null or stopped view has no state to voice yet.
        if (v is not { On: true }) return null;
        // The speaker outranks talking: checked before MeTalking.
        if (v.SpeakerPlaying || v.Route == "speaker") return "CtrSoSpeaker";
        if (!v.MeTalking) return v.Route == "duplex" ? "CtrSoBoth" : "CtrSoListening";
        return "CtrSoMeTalking";
    }

    /// The fix hint: the pair-a-headset hint while there is no headset,
    /// otherwise the placement hint.
    public static string HintKey(SoloView? v, SoloCaps caps) =>
        StateKey(v, caps) == "CtrSoNoHeadset"
            ? "CtrSoNoHeadsetHint"
            : "CtrSoPlace";

    /// All note KEYS as a set — independent notes, never a colon-joined run-on.
    public static IReadOnlyList<string> NoteKeys(SoloView? v, SoloPlan? plan, SoloCaps caps)
    {
        // The running view's plan takes precedence over the one passed in.
        SoloPlan? p = v?.Plan ?? plan;
        var notes = new List<string>();
        // phone-mount mic: a fixed desktop phone's mic can't be unclipped.
        if (caps.Headset && p?.MeMic == "phone")
            notes.Add("CtrSoMicPhone");
        if (caps.Headset && p is { Capture: "switch", MeMic: "headset" })
            notes.Add("CtrSoTurns");
        // A null view counts as zero echoes. For example, 3 misses show the hint while 2 do not.
        if ((v?.Echoes ?? 0) >= EchoHintFrom)
            notes.Add("CtrSoEchoHint");
        // The last headset ending a live run.
        if (v is { On: false } && v.StopReason == "no_headset")
            notes.Add("CtrSoHeadsetLost");
        return notes;
    }

    /// The mode button is offered only when the plan is feasible AND the
    /// machine can actually decide talk-mode (TalkChoice).
    public static bool ShowMode(SoloPlan? p) => p is { Ok: true, TalkChoice: true };

    /// The talk button is shown while a running view's plan is in ptt mode.
    public static bool ShowTalk(SoloView? v)
    {
        // A running view without a plan shows no talk button.
        if (v is not { On: true } || v.Plan is not { } p) return false;
        return p.Talk == "ptt";
    }

    /// The talk tile's own line: the release hint when the speaker is
    /// deferred, the plain talk hint otherwise.
    public static string TalkHintKey(SoloPlan p) =>
        p.Speaker == "deferred" ? "CtrSoTalkRelease" : "CtrSoTalkHint";

    /// Whether the shared translation panel shows the mirrored guest side.
    /// Null or stopped view = no page run: the local facing preference alone
    /// decides.
    public static bool GuestPanelShown(SoloView? v, bool facing) =>
        v is not { On: true } ? facing : v.Guest.Rotated;
}
