using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.Api;

/// <summary>
/// A classified request failure: a stable code, whether a retry makes sense,
/// the HTTP status and the server's scalar error details.
/// </summary>
public sealed record PhoneSsFailure(
    string Code,
    bool Retryable,
    int Status = 0,
    IReadOnlyDictionary<string, string>? Details = null)
{
    /// <summary>Transport failure without a response; retryable.</summary>
    public static readonly PhoneSsFailure Offline = new("offline", true);

    private static readonly Regex CodeRe = new("^[a-z][a-z0-9_]{1,63}$", RegexOptions.CultureInvariant);

    /// <summary>The detail value stored under the key; null when absent.</summary>
    public string? Detail(string key)
    {
        string? value;
        return Details is not null && Details.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Normalize an HTTP failure. notFoundAsUnavailable turns a 404 without a
    /// server error code into a retryable "dependency_unavailable" instead of
    /// "not_found".
    /// </summary>
    public static PhoneSsFailure Of(int status, JsonElement? body, bool notFoundAsUnavailable = false)
    {
        JsonElement? e = body is { ValueKind: JsonValueKind.Object } b ? PhoneJson.Obj(b, "error") : null;
        string? raw = e is { } er ? PhoneJson.Str(er, "code") : null;
        // A server code is kept only if it matches the pattern (lowercase letter, then 1 to 63 of
        // a-z, 0-9 or _); otherwise the code comes from the HTTP status.
        var code = raw is not null && CodeRe.IsMatch(raw) ? raw : null;
        // An explicit server retryable flag wins over the status default, even for 429 or 5xx.
        var server = e is { } es ? PhoneJson.Bool(es, "retryable") : null;
        // Retry on 429 and 5xx is the contract default (server may override).
        var retryable = server ?? (status == 429 || status >= 500);
        var details = new Dictionary<string, string>(StringComparer.Ordinal);
        JsonElement? dv = e is { } ee ? PhoneJson.Obj(ee, "details") : null;
        if (dv is { } d)
        {
            foreach (JsonProperty p in d.EnumerateObject())
            {
                // Only scalar values are kept; nulls, arrays and nested objects are dropped.
                switch (p.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        string s = p.Value.GetString() ?? "";
                        // Strings are cut to 256 characters, so a 300-character message keeps its
                        // first 256.
                        details[p.Name] = s.Length > 256 ? s[..256] : s;
                        break;
                    case JsonValueKind.Number:
                        // Numbers keep their raw JSON text, so 1.50 stays "1.50" rather than being
                        // reparsed.
                        details[p.Name] = p.Value.GetRawText();
                        break;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        details[p.Name] = p.Value.GetBoolean() ? "true" : "false";
                        break;
                }
            }
        }
        // The 404 remap applies only when the server sent no valid code of its own.
        if (code is null && status == 404 && notFoundAsUnavailable)
            return new PhoneSsFailure("dependency_unavailable", true, status, details);
        return new PhoneSsFailure(
            code ?? status switch
            {
                401 => "auth_required",
                402 => "unknown",
                403 => "scope_forbidden",
                404 => "not_found",
       429 => "rate_limited",
                _ => status < 500 ? "unknown" : "dependency_unavailable",
            },
            retryable, status, details);
    }

    public static PhoneSsFailure Of(PhoneApiException e, bool notFoundAsUnavailable = false)
    {
        if (e.Offline) return Offline;
        // A response that could not be parsed is treated as retryable and keeps its status.
        if (e.Code == "bad_response") return new PhoneSsFailure("bad_response", true, e.Status);
        // A missing sign-in is reported as auth_required.
        if (e.Code == "not_signed_in") return new PhoneSsFailure("auth_required", false, 401);
        return Of(e.Status, e.Body, notFoundAsUnavailable);
    }
}
