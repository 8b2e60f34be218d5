using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>
/// The garvora.phone wire (PA phone API): the frame grammar shared by the SIP MESSAGE carriage
/// (<see cref="PaRpc"/>) and the /phone WebSocket (<see cref="PaPhoneSession"/>), the op and topic
/// vocabulary with the feature each needs, and the id, counter and time shapes.
/// Frames: <c>{"p":"garvora.phone","v":1,"k":"req","id","op","a"}</c> from the phone,
/// <c>{"k":"res","id","ok","data"|"err"}</c> and <c>{"k":"ev","topic","epoch","seq","data"}</c> from the PBX.
/// </summary>
public static class PaWire
{
    public const string Protocol = "garvora.phone";

    /// <summary>Compact JSON with the text left literal, as frames go on the wire.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>A decimal counter (rev, seq, machineEpoch): unsigned digits.</summary>
    public static readonly Regex Counter = new(@"^[0-9]{1,40}$", RegexOptions.CultureInvariant);

    /// <summary>An opaque topic epoch.</summary>
    public static readonly Regex Epoch = new(@"^[A-Za-z0-9._:-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>An ISO 8601 instant with date, <c>T</c>, seconds and a zone.</summary>
    public static readonly Regex Time = new(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,9})?(Z|[+-][0-9]{2}:[0-9]{2})$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Token = new(@"^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex OpName = new(@"^[a-z][a-z0-9_]*(\.[a-z][a-z0-9_]*)+$", RegexOptions.CultureInvariant);

    /// <summary>Delays between resyncs and reconnects: 1-2-4-8-16 s, then 30 s.</summary>
    public static readonly IReadOnlyList<long> ResyncBackoffMs = [1_000, 2_000, 4_000, 8_000, 16_000, 30_000];

    /// <summary>Op → the feature the PBX must announce for it; ops not listed need none.</summary>
    public static readonly IReadOnlyDictionary<string, string> OpFeature = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["session.open"] = "pa-wss-v1",
        ["ice.get"] = "pa-turn-v1",
        ["device.get"] = "pa-rpc-v1",
        ["self.get"] = "pa-self-read-v1",
        ["self.set"] = "pa-self-v1",
        ["calls.page"] = "pa-data-v1",
        ["calls.get"] = "pa-data-v1",
        ["directory.page"] = "pa-data-v1",
        ["conferences.page"] = "pa-data-v1",
        ["caller.get"] = "pa-caller-v1",
        ["callbacks.page"] = "pa-callback-list-v1",
        ["callback.mark"] = "pa-callback-v1",
        ["board.command"] = "pa-board-v1",
        ["board.reserve"] = "pa-board-v1",
        ["coach.attach"] = "pa-coach-v1",
        ["coach.detach"] = "pa-coach-v1",
        ["voicemail.page"] = "pa-files-v1",
        ["voicemail.mark"] = "pa-files-v1",
        ["file.open"] = "pa-files-v1",
        ["file.credit"] = "pa-files-v1",
        ["file.cancel"] = "pa-files-v1",
        ["file.close"] = "pa-files-v1",
        ["diag.put"] = "pa-files-v1",
    };

    /// <summary>Every op the phone sends.</summary>
    public static readonly IReadOnlySet<string> Ops = new HashSet<string>(OpFeature.Keys.Concat(
    [
        "hello", "op.get", "state.get", "watch.set", "watch.drop",
        "call.start", "call.cancel", "call.status", "record.set", "linecheck.start",
        "monitor.start", "monitor.stop", "monitor.mode",
    ]), StringComparer.Ordinal);

    /// <summary>Ops that change PBX state: they carry a UUIDv7 id that op.get can look up later.</summary>
    public static readonly IReadOnlySet<string> Mutating = new HashSet<string>(StringComparer.Ordinal)
    {
        "self.set", "callback.mark", "voicemail.mark", "board.command", "board.reserve", "coach.attach", "coach.detach",
        "call.start", "call.cancel", "record.set", "linecheck.start", "monitor.start", "monitor.stop", "monitor.mode",
    };

    /// <summary>Ops that only the /phone WebSocket carries (binary streams).</summary>
    public static readonly IReadOnlySet<string> WssOnly = new HashSet<string>(StringComparer.Ordinal)
    {
        "session.open", "file.open", "file.credit", "file.cancel", "file.close", "diag.put",
    };

    /// <summary>Ops whose effect only counts while the moment lasts; they are not pursued past 10 s.</summary>
    public static readonly IReadOnlySet<string> Live = new HashSet<string>(StringComparer.Ordinal)
    {
        "call.start", "call.cancel", "record.set", "monitor.start", "monitor.stop", "monitor.mode",
    };

    private static readonly IReadOnlyDictionary<string, string> Topics = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ring.snapshot"] = "pa-data-v1",
        ["directory.changed"] = "pa-data-v1",
        ["calls.changed"] = "pa-data-v1",
        ["callbacks.changed"] = "pa-callback-list-v1",
        ["self.changed"] = "pa-self-v1",
        ["device.changed"] = "pa-rpc-v1",
        ["auth.changed"] = "pa-rpc-v1",
        ["board.snapshot"] = "pa-board-v1",
        ["board.today"] = "pa-board-v1",
        ["coach.frame"] = "pa-coach-v1",
    };

    /// <summary>Topics whose every event is the whole state: a frame replaces what is held.</summary>
    public static readonly IReadOnlySet<string> SnapshotTopics = new HashSet<string>(StringComparer.Ordinal)
    {
        "ring.snapshot", "board.snapshot", "board.today",
    };

    /// <summary>A topic the phone can watch.</summary>
    public static bool IsTopic(string topic) => Topics.ContainsKey(topic);

    public static string? TopicFeature(string topic) => Topics.GetValueOrDefault(topic);

    /// <summary>The node's text when it is a JSON string, else null.</summary>
    public static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static string? Str(JsonObject? o, string key) => o is null ? null : Str(o[key]);

    public static BigInteger? CounterValue(string? s) =>
        s is not null && Counter.IsMatch(s) ? BigInteger.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture) : null;

    /// <summary>An error code as the phone compares it: a lower-case token, anything else <c>internal</c>.</summary>
    public static string NormalizeErr(string? code) => code is not null && Token.IsMatch(code) ? code : "internal";

    /// <summary>An op.get record: the op's id and, if given, its state token.</summary>
    public static bool ValidOpRecord(JsonObject? d) =>
        d is not null && Str(d, "id") is { Length: > 0 }
        && (d["state"] is null || Str(d, "state") is { } s && Token.IsMatch(s));

    /// <summary>RFC 9562 UUIDv7 with <paramref name="ms"/> in its first 48 bits.</summary>
    public static string NewUuidv7(long ms)
    {
        var b = RandomNumberGenerator.GetBytes(16);
        for (var i = 0; i < 6; i++) b[i] = (byte)(ms >> (8 * (5 - i)));
        b[6] = (byte)(0x70 | (b[6] & 0x0F));
        b[8] = (byte)(0x80 | (b[8] & 0x3F));
        var h = Convert.ToHexStringLower(b);
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    /// <summary>The unix ms a UUIDv7 carries; 0 for anything else.</summary>
    public static long Uuidv7TimeMs(string id) =>
        id.Length == 36 && id[14] == '7' && long.TryParse(id.Replace("-", "")[..12], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var ms)
            ? ms : 0;

    /// <summary>Checks one frame against the grammar for its carriage and direction.</summary>
    public static PaParsed Parse(byte[] bytes, PaTransport transport, PaDir dir)
    {
        var max = transport == PaTransport.Sip ? SipUserAgent.PhoneFrameMax : 65536;
        if (bytes.Length > max) return new PaParsed.Bad("too_large", $"{bytes.Length} B > {max} B");
        JsonObject f;
        try
        {
            if (JsonNode.Parse(bytes) is not JsonObject o) return new PaParsed.Bad("bad_frame", "not an object");
            f = o;
        }
        catch (JsonException e) { return new PaParsed.Bad("bad_frame", e.Message); }
        var id = Str(f, "id");
        if (Str(f, "p") != Protocol) return new PaParsed.Bad("bad_frame", "p", id);
        if (PaJson.Long(f["v"]) != 1) return new PaParsed.Bad("unsupported_version", "v", id);
        switch (Str(f, "k"))
        {
            case "req" when dir == PaDir.C2S:
                if (id is not { Length: > 0 and <= 64 }) return new PaParsed.Bad("bad_frame", "id");
                if (Str(f, "op") is not { } op || !OpName.IsMatch(op)) return new PaParsed.Bad("bad_frame", "op", id);
                if (f["a"] is not JsonObject) return new PaParsed.Bad("bad_frame", "a", id);
                foreach (var rev in new[] { "baseRev", "adminRev" })
                    if (f[rev] is not null && (Str(f, rev) is not { } r || !Counter.IsMatch(r)))
                        return new PaParsed.Bad("bad_frame", rev, id);
                return new PaParsed.Ok(f);
            case "res" when dir == PaDir.S2C:
                if (id is not { Length: > 0 }) return new PaParsed.Bad("bad_frame", "id");
                if (f["ok"] is not JsonValue ok || ok.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
                    return new PaParsed.Bad("bad_frame", "ok", id);
                if (f["data"] is not (null or JsonObject) || f["err"] is not (null or JsonObject))
                    return new PaParsed.Bad("bad_frame", "data", id);
                if (!ok.GetValue<bool>() && Str(f["err"] as JsonObject, "code") is null) return new PaParsed.Bad("bad_frame", "err", id);
                return new PaParsed.Ok(f);
            case "ev" when dir == PaDir.S2C:
                // Topics not watched (and the watch's own heartbeat and reset) are sorted out by the reducer.
                if (Str(f, "topic") is not { } topic || !OpName.IsMatch(topic))
                    return new PaParsed.Bad("bad_frame", "topic");
                if (f["data"] is not (null or JsonObject)) return new PaParsed.Bad("bad_frame", "data");
                return new PaParsed.Ok(f);
            default:
                return new PaParsed.Bad("bad_frame", "k", id);
        }
    }
}
