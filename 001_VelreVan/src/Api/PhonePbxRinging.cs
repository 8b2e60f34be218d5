using System.Text.Json;

namespace VelreVan.Api;

public sealed record PhoneTransferNote(
    string? Code = null,
    string? Text = null,
    string? By = null,
    string? At = null);

/// <summary>
/// PBX ringing snapshot. AnsweredByDisplay is the "answered by" text.
/// </summary>
public sealed record PhonePbxRinging(
    string? LocationId,
    long? Rev,
    long? At,
    IReadOnlyList<PhoneRingingBlock> Ringing,
    string? AnsweredByDisplay = null,
    PhonePbxMine? Mine = null,
    bool LiveExtras = false,
    string? Epoch = null);

public sealed record PhonePbxMine(
    IReadOnlyList<PhoneMyCall> MyCalls,
    IReadOnlyList<VelreVan.Calls.PhoneLineHint>? LineHints = null,
    bool Omitted = false)
{
    public static readonly PhonePbxMine None =
        new([], null, false);
}

/// <summary>
/// Closed self-service failure classification.
/// Code is lower_snake_case; a body code that does not match the pattern is
/// replaced by a fixed code derived from the HTTP status. Retryable comes from
/// the body when present, otherwise from the status.
/// </summary>
public sealed record PhoneSsFailure(
    string Code,
    bool Retryable,
    int Status = 0,
    IReadOnlyDictionary<string, string>? Details = null)
{
    /// <summary>
    /// Codes are 2 to 64 characters, start with a lowercase letter and use only lowercase letters,
    /// digits and underscores, so "x" or "Auth" fail the pattern.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CodeRe =
        new("^[a-z][a-z0-9_]{1,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static readonly PhoneSsFailure Offline =
        new("offline", true);
    public string? Detail(string key) =>
        Details is not null && Details.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Unified HTTP-family classification shared by every caller.
    /// Body error code must match the fixed lower_snake_case pattern or the
    /// status decides. notFoundAsUnavailable rewrites a 404 without a valid code
    /// to dependency_unavailable while leaving a valid body code intact.
    /// Details keeps scalars only; strings are cut to 256 chars.
    /// </summary>
    public static PhoneSsFailure Of(int status, JsonElement? body,
        bool notFoundAsUnavailable = false)
    {
        // A non-object body or a missing error object leaves the code null, so the status alone
        // picks the code.
        var e = body is { ValueKind: JsonValueKind.Object }
            ? PhoneJson.Obj(body.Value, "error")
            : (JsonElement?)null;
        var code = e is { } err ? PhoneJson.Str(err, "code") : null;
        var matched = code is not null && CodeRe.IsMatch(code);
        // A boolean retryable in the body wins. Without one, only 429 or any status of 500 and
        // above is retryable, so a plain 400 gives false.
        var retryable = (e is { } errRetry ? PhoneJson.Bool(errRetry, "retryable") : null)
            ?? (status == 429 || status >= 500);
        var d = new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.Ordinal);
        var details = e is { } errDetails ? PhoneJson.Obj(errDetails, "details") : null;
        if (details is { } detailsObj)
        {
            foreach (var p in detailsObj.EnumerateObject())
            {
                switch (p.Value.ValueKind)
                {
                    case JsonValueKind.String:
                    {
                        // details is a bounded short string only; anything longer is
                        // truncated here.
                        var s = p.Value.GetString() ?? "";
                        // A 300-character string keeps only its first 256 characters.
                        d[p.Name] = s.Length <= 256 ? s : s[..256];
                        break;
                    }
                    // Numbers keep their raw JSON text, so 1.50 stays "1.50". Nulls, arrays and
                    // objects are dropped.
                    case JsonValueKind.Number: d[p.Name] = p.Value.GetRawText(); break;
                    case JsonValueKind.True: case JsonValueKind.False:
                        d[p.Name] = p.Value.GetBoolean() ? "true" : "false"; break;
                    default: break;
                }
            }
        }
        // A 404 with no valid body code becomes dependency_unavailable and is always retryable,
        // even if the body sends retryable false. A matched body code skips this rewrite.
        if (!matched && status == 404 && notFoundAsUnavailable)
            return new("dependency_unavailable", true, status, d);

        string fixedCode;
        if (matched)
            fixedCode = code!;
        else if (status < 500)
            fixedCode = status switch
            { 401 => "auth_required",
                403 => "scope_forbidden",
                404 => "not_found",
                429 => "rate_limited",
                _ => "unknown" };
        else
            fixedCode = "dependency_unavailable";
        return new(fixedCode, retryable, status, d);
    }

    /// <summary>Classification of an API exception.</summary>
    public static PhoneSsFailure Of(PhoneApiException e,
        bool notFoundAsUnavailable = false)
    {
        // Offline ignores the status and keeps Status at 0.
        if (e.Offline) return Offline;
        if (e.Code == "bad_response") return new("bad_response", true, e.Status);
        // Not being signed in always reports 401 and is not retryable, whatever status the
        // exception holds.
        if (e.Code == "not_signed_in") return new("auth_required", false, 401);
        return Of(e.Status, e.Body, notFoundAsUnavailable);
    }

}

/// <summary>
/// Identity + locale every request carries.
/// </summary>
public sealed record PhoneSsClient(string Channel, string AppVersion, string Locale)
{
    public const string WindowsChannel = "web";
}
