/*
 * Parses a JSON call-log message into an immutable envelope, and defines the row and sync-state
 * records that go with it. Parse accepts only a JSON object tagged "calllog" with version 1 and a
 * reason. It returns null on any mismatch or malformed JSON. Each kept item is stored twice, once
 * as a parsed entry and once as its raw JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelreVan.Calllog;

public sealed record PbxCalllogEnvelope(
    int V, string Reason, string? ReqId = null, string? LocationId = null,
    IReadOnlyList<string>? Extensions = null, long? AtMs = null,
    IReadOnlyList<Api.PhonePbxLogEntry>? Items = null, IReadOnlyList<string>? ItemsJson = null, string? Cursor = null,
    bool More = false, bool Truncated = false, int? WindowDays = null, int? MaxRows = null,
    string? Error = null, int? RetryAfterSec = null)
{
    public const string ReasonCall = "call", ReasonSince = "since", ReasonGet = "get", ReasonError = "error";
    public const int Version = 1;

    public override string ToString() => $"PbxCalllogEnvelope({Reason}, req={ReqId}, items={Items?.Count ?? 0}, more={More})";

    public static PbxCalllogEnvelope? Parse(string body)
    {
        try
        {
            using var d = JsonDocument.Parse(body);
            var root = d.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Api.PhoneJson.Str(root, "t") != "calllog") return null;
            // The "v" value must be a number that fits an int and equals Version, so 2 or 1.5
            // returns null.
            if (Api.PhoneJson.Prop(root, "v") is not { ValueKind: JsonValueKind.Number } v || !v.TryGetInt32(out var vn) || vn != Version) return null;
            var reason = Api.PhoneJson.Str(root, "reason");
            if (reason == null) return null;
            var rows = new List<Api.PhonePbxLogEntry>();
            var rawRows = new List<string>();
            foreach (var it in Api.PhoneJson.Objects(root, "items"))
            {
                var row = Api.PhoneJson.PbxLogEntry(it);
                // Items with an empty call id are dropped from both lists together, so Items[i]
                // and ItemsJson[i] always describe the same row.
                if (row.CallId.Length > 0) { rows.Add(row); rawRows.Add(it.GetRawText()); }
            }
            // Days and maxRows are read only when a window object exists; otherwise both stay
            // null.
            var win = Api.PhoneJson.Obj(root, "window");
            // The error text is read under the key "error", reusing ReasonError's value. A missing
            // extensions array becomes an empty list.
            return new PbxCalllogEnvelope(vn, reason, Api.PhoneJson.Str(root, "reqId"), Api.PhoneJson.Str(root, "locationId"),
                Api.PhoneJson.Strings(root, "extensions") ?? Array.Empty<string>(), Api.PhoneJson.TimeMs(root, "at"),
                rows, rawRows, Api.PhoneJson.Str(root, "cursor"),
                Api.PhoneJson.Bool(root, "more") ?? false, Api.PhoneJson.Bool(root, "truncated") ?? false,
                win == null ? null : Api.PhoneJson.Int(win.Value, "days"), win == null ? null : Api.PhoneJson.Int(win.Value, "maxRows"),
                Api.PhoneJson.Str(root, ReasonError), Api.PhoneJson.Int(root, "retryAfterSec"));
        }
        catch (JsonException) { return null; }
    }
}

public sealed record PbxCalllogRow(string CallId, long StartedAtMs, string? TransferOf, string Json, long ReceivedAt);

public sealed record PbxCalllogState(
    string Cursor = "", long SyncedAt = 0L, bool Truncated = false,
    IReadOnlyList<string>? Extensions = null, int WindowDays = 14)
{
    /// <summary>
    /// Extensions compare by content in order, with null treated as empty, so null and an empty
    /// list are equal.
    /// </summary>
    public bool Equals(PbxCalllogState? o) => o != null && Cursor == o.Cursor && SyncedAt == o.SyncedAt && Truncated == o.Truncated
        && WindowDays == o.WindowDays && (Extensions ?? Array.Empty<string>()).SequenceEqual(o.Extensions ?? Array.Empty<string>());
    /// <summary>
    /// The hash leaves out Extensions, which still agrees with Equals because equal states share
    /// every hashed field.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Cursor, SyncedAt, Truncated, WindowDays);
}
