using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Calllog;

/// <summary>
/// PBX-Anrufliste. Alles hier ist reine Berechnung ohne I/O; das
/// Verdrahten (RpcEnvelope-Senden, state.json, SQLite-Cache) liegt beim Aufrufer.
/// </summary>
public static partial class PbxCalllogSync
{
    public const int DefaultWindowDays = 14;
    public const int DefaultMaxRows = 500;
    public const int KeepRows = 1000;
    public const long OnOpenGapMs = 60_000;
    public const long OnRegisterGapMs = 10_000;
    public const long FirstReplyMs = 5_000;
    public const long BatchGapMs = 10_000;
    private const long DayMs = 86_400_000;
    private const long WindowMarginMs = 3_600_000;

    /// <summary>Opaker Cursor der Portal-Paginierung.</summary>
    public const string PaCursor = "pa:1";
    /// <summary>Feste Seitengroesse.</summary>
    public const int PaPageRows = 20;
    /// <summary>Hartes Seiten-Cap beim Vollabruf.</summary>
    public const int PaFullPages = 30;
    /// <summary>Seiten-Cap beim Aenderungsabruf.</summary>
    public const int PaIncrementalPages = 5;
    public const long PaChangedGapMs = 2_000;

    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,40}$")]
    private static partial Regex ReqIdRx();

    /// <summary>Anforderungsrumpf byteweise festgelegt.</summary>
    public static string SinceBody(string cursor, string reqId, int limit)
    {
        // The reqId is checked against ReqIdRx before any JSON is built, so a non-matching id
        // throws ArgumentException and no body is produced.
        if (!ReqIdRx().IsMatch(reqId)) throw new ArgumentException(nameof(reqId), nameof(reqId));
        // Keys are written in initializer order, so the body's key order stays fixed as v, op,
        // cursor, reqId, limit.
        return new JsonObject
        {
            ["v"] = 1,
            ["op"] = "since",
            ["cursor"] = cursor,
            ["reqId"] = reqId,
            ["limit"] = limit,
        }.ToJsonString();
    }

    /// <summary>RpcEnvelope.LocationId — zählt, nicht der Teilnehmer (dieser Service kennt <c>aor</c> nicht).</summary>
    public static bool ForLocation(PbxCalllogEnvelope env, string locationId) => env.LocationId == locationId;

    /// <summary>Die Roheintraege als Zeilen, jeweils paarweise mit ihrem JSON-Text.</summary>
    public static IReadOnlyList<PbxCalllogRow> RowsOf(PbxCalllogEnvelope env, long nowMs)
    {
        var items = env.Items ?? [];
        var raws = env.ItemsJson ?? [];
        var rows = new List<PbxCalllogRow>(items.Count);
        // The loop stops at the shorter of Items and ItemsJson, so each row keeps its own raw text
        // and surplus entries on either side are dropped.
        for (var i = 0; i < items.Count && i < raws.Count; i++)
        {
            var e = items[i];
            // The start time comes from StartedAtMs, then from the call ID, and is 0 when neither
            // gives a value.
            rows.Add(new PbxCalllogRow(e.CallId, e.StartedAtMs ?? PbxCallTime.OfCallId(e.CallId) ?? 0,
                e.TransferOf, raws[i], nowMs));
        }
        return rows;
    }

    /// <summary>Antwort auf einen SINCE-Abruf in den neuen Stand. Der Synchronisationszeitpunkt wird
    /// <paramref name="nowMs"/>, sobald keine weiteren Blaetter folgen.</summary>
    public static PbxCalllogState AfterSinceBatch(PbxCalllogState prev, PbxCalllogEnvelope env, long nowMs)
    {
        // An empty cursor keeps the previous one, and Truncated stays true once any batch reported
        // it.
        var next = prev with
        {
            Cursor = string.IsNullOrWhiteSpace(env.Cursor) ? prev.Cursor : env.Cursor,
            Truncated = prev.Truncated || env.Truncated,
            Extensions = env.Extensions is { Count: > 0 } e ? e : prev.Extensions,
            WindowDays = env.WindowDays is > 0 and var d ? d : prev.WindowDays,
            // Erst mit dem letzten Blatt gilt der Stand als synchronisiert.
            SyncedAt = env.More ? prev.SyncedAt : nowMs,
        };
        return next;
    }

    /// <summary>Der gemerkte Stand verfällt, sobald das Fenster seit der letzten Synchronisation
    /// aufgebraucht ist (abzüglich 1 h Sicherheitsabstand). <c>SyncedAt = 0</c> gilt nie als verfallen.</summary>
    public static bool Stale(PbxCalllogState state, long nowMs) =>
        state.SyncedAt > 0 && (nowMs - state.SyncedAt) > (state.WindowDays * DayMs) - WindowMarginMs;

    /// <summary>Cursor vor dem aeltesten Eintrag: 13-stellige Startzeit, <c>~</c>, Call-ID.
    /// Ohne positive Startzeit oder ohne Call-ID ⇒ <c>null</c>.</summary>
    public static string? CloudBefore(PhonePbxLogEntry? oldest)
    {
        var at = oldest?.StartedAtMs;
        if (at is not > 0 || (oldest?.CallId ?? "") == "") return null;
        // D13 zero-pads the start time, so 5 becomes "0000000000005~" plus the call ID, and
        // cursors with up to 13 digits compare in time order as text.
        return at.Value.ToString("D13", CultureInfo.InvariantCulture) + "~" + oldest!.CallId;
    }

    /// <summary>Ziel angenommen und Record entstanden.</summary>
    public static bool Accepted(int code) => code is 200 or 202;

    // ---- Portalpaginierung ----

    /// <summary>Vollabruf vs. Aenderungsabruf: kein Stand, falscher Marker oder ueberholter Stand ⇒ Vollabruf.</summary>
    public static bool PaFull(PbxCalllogState? prev, long nowMs) =>
        prev == null || prev.SyncedAt <= 0 || prev.Cursor != PaCursor || Stale(prev, nowMs);

    /// <summary>Die Seitenzeilen der Portalantwort als Hauptspeicherzeilen.</summary>
    /// <remarks><paramref name="existing"/> liefert den vorhandenen Bestand zur CallId; Zeilen mit
    /// unveraendertem JSON-Text werden nur gezaehlt, nicht erneut geliefert.</remarks>
    public static (IReadOnlyList<PbxCalllogRow> Changed, int SameAsCache, int Records)
        PaRowsOf(JsonArray items, Func<string, PbxCalllogRow?> existing, long nowMs)
    {
        var changed = new List<PbxCalllogRow>(items.Count);
        var same = 0;
        var records = 0;
        foreach (var n in items)
        {
            if (n is not JsonObject o) continue;
            // The stored Json is compared against this re-serialized text, so both sides must come
            // from ToJsonString for equal entries to match.
            var json = o.ToJsonString();
            PhonePbxLogEntry e;
            try
            {
                using var doc = JsonDocument.Parse(json);
                e = PhoneJson.PbxLogEntry(doc.RootElement);
            }
            catch (JsonException) { continue; }
            if (e.CallId == "") continue;            // Eintrag ohne Call-ID ueberspringen
            // Records counts every entry with a call ID, whether it changed or not.
            records++;
            var have = existing(e.CallId);
            // The CallId check guards against a lookup that returns a row for another call, which
            // then counts as changed.
            if (have != null && have.CallId == e.CallId && have.Json == json) { same++; continue; }
            changed.Add(new PbxCalllogRow(e.CallId, e.StartedAtMs ?? PbxCallTime.OfCallId(e.CallId) ?? 0,
                e.TransferOf, json, nowMs));
        }
        return (changed, same, records);
    }

    /// <summary>Portalantwort auf einen erfolgreichen Abruf in den neuen Stand. Der Synchronisationszeitpunkt
    /// wird <paramref name="nowMs"/>, der Cursor immer der Vertragswert <see cref="PaCursor"/>.</summary>
    public static PbxCalllogState AfterPaSync(PbxCalllogState prev, PbxCalllogCoverage? cov, long nowMs) => prev with
    {
        Cursor = PaCursor,
        SyncedAt = nowMs,
        Truncated = cov?.Truncated ?? false,
        WindowDays = cov?.Days is > 0 and var d ? d : prev.WindowDays,
    };

    /// <summary>Der Fremdschluessel aus dem gespeicherten Eintrag; fehlt oder ist kein Text ⇒ nichts setzen.</summary>
    public static string? PaRef(PbxCalllogRow row)
    {
        if (row == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(row.Json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("ref", out var r) && r.ValueKind == JsonValueKind.String)
            {
                var v = r.GetString();
                // An empty ref string is treated like a missing one.
                return v is { Length: > 0 } ? v : null;
            }
        }
        catch (JsonException) { }
        return null;
    }
}

/// <summary>Deckungsangabe einer Portalseite.</summary>
public sealed record PbxCalllogCoverage(
    string? Origin,
    int? Days,
    int? Rows,
    bool? Complete,
    string? OldestAt,
    bool Truncated,
    long AtMs)
{
    /// <summary>Liest die Abdeckung einer Portalseite; <c>null</c>, wenn die Seite keine meldet.
    /// <paramref name="nowMs"/> wird zum Beobachtungszeitpunkt <see cref="AtMs"/>.</summary>
    public static PbxCalllogCoverage? Parse(JsonObject? o, long nowMs)
    {
        if (o == null) return null;
        return new PbxCalllogCoverage(
            Text(o, "origin"),
            Int(o, "days"),
            Int(o, "rows"),
            Bool(o, "complete"),
            Text(o, "oldestAt"),
            Bool(o, "truncated") ?? false,
            nowMs);
    }
    /// <summary>
    /// Zero, negative, non-integer and missing values all give null.
    /// </summary>
    private static int? Int(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<int>(out var x) && x > 0 ? x : null;
    /// <summary>
    /// A missing key or a non-boolean value gives null. Truncated then falls back to false.
    /// </summary>
    private static bool? Bool(JsonObject o, string k) => o[k]?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
    private static string? Text(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var x) && x.Length > 0 ? x : null;
}

/// <summary>Eine Diagnosezeile: Text, zugehoerige Zielnummern und Warnmarkierung.</summary>
public sealed record TraceLine(
    string Text,
    IReadOnlyList<string>? Targets = null,
    bool Warn = false)
{
    public IReadOnlyList<string> TargetList => Targets ?? [];
}
