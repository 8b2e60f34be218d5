using System.Text.Json;
using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Calls;

/// <summary>
/// PBX call actions on the envelope transport: the linecheck, the default line and
/// the dial destination check. Each is the request wrapped in the transport with its
/// same-packet cloud degradation.
/// </summary>
public static class PaCallActions
{
    /// <summary>
    /// calls/linecheck. A degraded packet yields an empty linecheck.
    /// </summary>
    public static async Task<PhoneLinecheck> LinecheckAsync(PaOpsEngine ops, string deviceId)
    {
        // Errors are thrown before the body is read, so an empty linecheck only ever means a
        // degraded but successful packet.
        var result = await ops.RunAsync(PaOpRequest.Linecheck(deviceId)).ConfigureAwait(false);
        if (PaOpException.Of(result) is { } error) throw error;
        // A non-object or missing cloud body gives an empty linecheck carrying only the op id.
        return result.Cloud?.Body is { ValueKind: JsonValueKind.Object } body
            ? PhoneJson.Linecheck(body)
            : new PhoneLinecheck(result.OpId, null, null);
    }

    /// <summary>
    /// calls/default_line through the PBX's local worker. Returns the remembered
    /// choice with availability when the cloud side also answered; otherwise there
    /// is no response body and null comes back.
    /// </summary>
    public static async Task<PhoneMyLines?> SetDefaultLineAsync(PaOpsEngine ops, string via)
    {
        var result = await ops.RunAsync(PaOpRequest.DefaultLine(via)).ConfigureAwait(false);
        if (PaOpException.Of(result) is { } error) throw error;
        var body = result.Cloud?.Body;
        // An object without "lines" also yields null, as a cloud answer with no availability
        // cannot fill PhoneMyLines.
        return body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("lines", out _)
            ? PhoneJson.MyLines(b)
            : null;
    }

    /// <summary>
    /// PBX <c>call.start</c>'s destination: the digits, <c>#</c> and <c>*</c> of the
    /// number, with a leading <c>+</c> kept, 2…32 characters apart from the plus,
    /// else null = invalid. The PBX re-validates.
    /// </summary>
    public static string? DialTo(string number)
    {
        var trimmed = number.Trim();
        var plus = trimmed.StartsWith('+');
        // Every other character is silently dropped, unlike ManualPhone.Clean which rejects
        // letters.
        var body = new string((plus ? trimmed[1..] : trimmed).Where(c => char.IsAsciiDigit(c) || c is '#' or '*').ToArray());
        var normalized = plus ? "+" + body : body;
        var length = body.Length;
        // The length excludes the plus, so "+12" is valid and "+1" is not.
        return length is >= 2 and <= 32 ? normalized : null;
    }
}
