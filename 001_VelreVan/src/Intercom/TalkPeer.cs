/*
 * Holds the pure decision logic and view records behind a push-to-talk or open-mic intercom.
 * TalkFeed gathers streamed transcript and translation fragments into per-speaker, per-segment
 * lines. TalkPeer turns timing inputs into a mic state and floor requests, and splits listeners
 * between direct media and translation languages. It also ranks member ids to decide which side of
 * a pair sends the connection offer.
 */
using System.Globalization;

namespace VelreVan.Intercom;

public sealed record TalkMemberView(string Id, string Name, string Ext, string Lang, TalkPresence State, bool Me, bool OnAir);
public sealed record TalkLine(string Who, int Seg, string Source, string Translated, string Lang) { public bool Mine => Who == "me"; }
public sealed class TalkFeed {
    public const int Max = 80;
    readonly List<TalkLine> _lines = [];
    public IReadOnlyList<TalkLine> Lines => _lines;
    public void Add(string who, bool translated, int seg, string text, string lang) {
        if (text.Length == 0) return;
        // Fragments merge into the newest line with the same speaker and segment, so "Hel" then
        // "lo" for segment 3 become one line "Hello".
        var i = _lines.FindLastIndex(l => l.Who == who && l.Seg == seg);
        if (i < 0) {
            _lines.Add(new TalkLine(who, seg, translated ? "" : text, translated ? text : "", lang));
            // Keeps at most Max lines by dropping the oldest.
            if (_lines.Count > Max) _lines.RemoveAt(0);
            return;
        }
        var l = _lines[i];
        _lines[i] = translated
            ? l with { Translated = l.Translated.Length == 0 ? text.TrimStart() : l.Translated + text, Lang = lang ?? l.Lang }
            : l with { Source = l.Source.Length == 0 ? text.TrimStart() : l.Source + text };
    }
    public void Clear() => _lines.Clear();
}

public static class TalkPeer {
    public const int MaxLangs = 4;
    public const int FloorRefreshMs = 10_000, FloorLeaseMs = 30_000, PttTailMs = 300, PlaybackGuardMs = 300, FloorRetryMs = 1_000;

    static bool OtherHolds(TalkMicInput i)
        => i.Floor is { Length: > 0 } holder && holder != i.Me;

    /// <summary>送信側の状態。</summary>
    public static TalkMicState MicState(TalkMicInput i)
        => i.Mode == TalkMode.Ptt
            ? (i.PttDown || (i.PttUpAt is { } r && i.Now < r + PttTailMs))
                ? (OtherHolds(i) ? TalkMicState.FloorBusy : TalkMicState.Talking)
                : TalkMicState.Idle
            : OtherHolds(i) || (i.FloorEndAt is { } e && i.Now < e + PttTailMs)
                ? TalkMicState.MutedPeerTalking
                : i.PlayingUntil is { } p && i.Now < p + PlaybackGuardMs
                    ? TalkMicState.MutedPlayback
                    : TalkMicState.Listening;

    /// <summary>その瞬間に端末の入口を開けてよいか。</summary>
    public static bool MicOpen(TalkMicInput i) => MicState(i) is TalkMicState.Talking or TalkMicState.Listening;

    public static TalkFloorAction FloorWant(TalkFloorInput i) {
        // While wanting the floor, an unheld floor is requested again at most once per
        // FloorRetryMs. A held floor is re-sent once FloorRefreshMs has passed since the last On.
        // A null LastOnAt always gives On.
        if (i.Mode == TalkMode.Ptt ? i.PttDown : i.Speaking)
            return !i.Held
                ? i.LastOnAt is { } a && i.Now - a < FloorRetryMs ? TalkFloorAction.None : TalkFloorAction.On
                : i.LastOnAt is { } b && !(i.Now - b >= FloorRefreshMs) ? TalkFloorAction.None : TalkFloorAction.On;
        return i.Held ? TalkFloorAction.Off : TalkFloorAction.None;
    }

    /// <summary>
    /// "pt_BR " becomes "pt".
    /// </summary>
    public static string LangBase(string l) => l.Trim().Replace('_', '-').ToLowerInvariant().Split('-')[0];

    public static TalkPlanResult Plan(string? speakerLang, IReadOnlyList<TalkListener> listeners, int maxLangs = MaxLangs) {
        var speaker = speakerLang is { Length: > 0 } ? LangBase(speakerLang) : null;
        var groups = new List<(string Lang, List<string> Ids)>(); var mediaIds = new List<string>();
        foreach (var l in listeners) {
            // Listeners with no language, any listener when the speaker language is missing, and
            // listeners sharing the speaker's base language get the original media.
            if (l.Lang is not { Length: > 0 } lang || speakerLang is not { Length: > 0 } || LangBase(lang) == speaker) { mediaIds.Add(l.Id); continue; }
            // Groups use the exact language string, so "fr" and "fr-CA" form separate groups.
            var i = groups.FindIndex(x => x.Lang == lang);
            if (i < 0) groups.Add((lang, [l.Id])); else groups[i].Ids.Add(l.Id);
        }
        // Larger groups come first, ties broken by ordinal language order. Groups beyond maxLangs
        // fall back to the original media and are also listed as extra.
        var picked = groups.OrderByDescending(x => x.Ids.Count).ThenBy(x => x.Lang, StringComparer.Ordinal).ToList();
        var main = picked.Take(Math.Max(0, maxLangs)).ToList();
        var extra = picked.Skip(Math.Max(0, maxLangs)).ToList();
        var mainLangOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in main) foreach (var id in g.Ids) mainLangOf[id] = g.Lang;
        var extraLangs = extra.SelectMany(x => x.Ids).ToList();
        return new TalkPlanResult([.. main.Select(x => x.Lang)], mainLangOf, [.. mediaIds, .. extraLangs], extraLangs);
    }

    public static int MemberNo(string id)
        => id.Length > 1 && id[0] == 'm' && int.TryParse(id.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue;
    /// <summary>
    /// Two ids with equal numbers, such as two unparsable ones, make neither side offer.
    /// </summary>
    public static bool IOffer(string me, string peer) => MemberNo(me) < MemberNo(peer);
    public static string LabelKey(this TalkMicState s) => s switch {
        TalkMicState.Talking => "CtrIcListening",
        TalkMicState.FloorBusy => "CtrTkFloorBusy",
        TalkMicState.Listening => "CtrTkMicListening",
        TalkMicState.MutedPeerTalking => "CtrTkMicPeer",
        TalkMicState.MutedPlayback => "CtrIcMicPlayback",
        _ => "CtrIcTalkHint",
    };
    /// <summary>
    /// Unknown page names map to Idle.
    /// </summary>
    public static TalkMicState MicOf(string page) => page switch {
        "talking" => TalkMicState.Talking, "floorBusy" => TalkMicState.FloorBusy, "listening" => TalkMicState.Listening,
        "mutedPeerTalking" => TalkMicState.MutedPeerTalking, "mutedPlayback" => TalkMicState.MutedPlayback, _ => TalkMicState.Idle,
    };
}
