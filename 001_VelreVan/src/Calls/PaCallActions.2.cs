using System.Text.Json;
using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Calls;

/// <summary>
/// Linecheck and default-line operations run through the PA operation engine, and the
/// dial string that is handed to it.
/// </summary>
public static class PaCallActions
{
    /// <summary>
    /// Callers must pass an engine. A null ops throws at the first call.
    /// </summary>
    public static async Task<PhoneLinecheck?> LinecheckAsync(PaOpsEngine? ops, string deviceId)
    {
        var r = await ops!.RunAsync(PaOpRequest.Linecheck(deviceId)).ConfigureAwait(false);
        if (PaOpException.Of(r) is { } e) throw e;
        var b = r.Cloud?.Body;
        // A missing or non-object cloud body still yields a linecheck carrying the operation id.
        return b is { ValueKind: JsonValueKind.Object } ? PhoneJson.Linecheck(b.Value)
            : new PhoneLinecheck(r.OpId, null, null);
    }

    /// <summary>
    /// Makes one of the caller's own registered lines the outbound default.
    /// </summary>
    public static async Task<PhoneMyLines?> SetDefaultLineAsync(PaOpsEngine? ops, string via)
    {
        var r = await ops!.RunAsync(PaOpRequest.DefaultLine(via)).ConfigureAwait(false);
        if (PaOpException.Of(r) is { } e) throw e;
        var b = r.Cloud?.Body;
        // Returns null unless the body is an object with a "lines" property.
        return b is { ValueKind: JsonValueKind.Object } && b.Value.TryGetProperty("lines", out _)
            ? PhoneJson.MyLines(b.Value) : null;
    }

    /// <summary>
    /// The number as dialled through the PA: an optional leading <c>+</c> followed by
    /// digits, <c>#</c> and <c>*</c> only; null unless there are 2 to 32 of those.
    /// </summary>
    public static string? DialTo(string number)
    {
        var t = number.Trim();
        var lead = t.StartsWith('+');
        // Everything else is dropped, including a '+' that is not leading. For example, " +12 (34)
        // 5-6" becomes "+123456".
        var digits = new string(t.Where(c => char.IsAsciiDigit(c) || c is '#' or '*').ToArray());
        var n = (lead ? "+" : "") + digits;
        // The leading '+' is not counted, so "+1" has one symbol and yields null.
        return digits.Length is >= 2 and <= 32 ? n : null;
    }
}
