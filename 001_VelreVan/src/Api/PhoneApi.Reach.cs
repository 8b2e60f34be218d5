using System.Text.Json.Nodes;
using VelreVan.Discovery;
using VelreVan.SelfServe;
using VelreVan.Transfer;

namespace VelreVan.Api;

/// <summary>The phone-API calls that Discovery and the program make and that no other part of the
/// client holds: the contour reach, the raw-text caller card and phone context (for the cache), and
/// the transfer note.</summary>
public sealed partial class PhoneApi
{
    /// <summary>Who this sign-in can reach in <paramref name="contour"/>: <c>GET
    /// /account/phone-context?reach=1</c>. 401 is Unauthorized, 404 NotSupported, a 403 with code
    /// <c>managed</c> Managed; a reply for another contour or one that does not parse is Unavailable.</summary>
    public async Task<ReachResult> PhoneReachAsync(string contour, bool recheckBrand, CancellationToken ct = default)
    {
        var q = "reach=1&contour=" + Uri.EscapeDataString(contour) + (recheckBrand ? "&recheckBrand=1" : "");
        int status; string text;
        try { (status, text) = await RawAsync(HttpMethod.Get, "/account/phone-context?" + q, null, null, ct).ConfigureAwait(false); }
        catch (PhoneApiException e) { return e.Status == 401 ? new ReachResult.Unauthorized() : new ReachResult.Unavailable(e.Code); }
        if (status is >= 200 and <= 299)
            return ReachParser.Parse(text, contour) is { } reply ? new ReachResult.Ok(reply) : new ReachResult.Unavailable("bad_response");
        var err = PhoneApiException.From(status, text);
        return status switch
        {
            401 => new ReachResult.Unauthorized(),
            404 => new ReachResult.NotSupported(),
            403 when err.Code == "managed" => new ReachResult.Managed(),
            _ => new ReachResult.Unavailable(err.Code.Length > 0 ? err.Code : "http_" + status),
        };
    }

    /// <summary><see cref="CallerCardAsync"/> with the reply's JSON text, which the caller caches.</summary>
    public Task<(PhoneCallerCard? Card, string Raw)> CallerCardRawAsync(string ownerId, string locationId,
        string phone, CancellationToken ct = default)
        => PostAsync("/admin/calls", new JsonObject
        {
            ["action"] = "caller.card", ["ownerId"] = ownerId, ["locationId"] = locationId, ["phone"] = phone,
        }, Raw<PhoneCallerCard?>(PhoneJson.CallerCard), ct);

    /// <summary><see cref="PhoneContextAsync"/> with the reply text of a 2xx, which the caller caches;
    /// the text is null for every other outcome.</summary>
    public async Task<(PhoneContextResult Result, string? Raw)> PhoneContextRawAsync(string locationId,
        PhoneSsClient client, CancellationToken ct = default, string? foreignOwnerId = null)
    {
        var q = new List<string> { "channel=" + Uri.EscapeDataString(client.Channel) };
        if (!string.IsNullOrWhiteSpace(foreignOwnerId) && !string.IsNullOrWhiteSpace(locationId))
            q.Add("ownerId=" + Uri.EscapeDataString(foreignOwnerId));
        if (!string.IsNullOrWhiteSpace(locationId)) q.Add("locationId=" + Uri.EscapeDataString(locationId));
        if (!string.IsNullOrWhiteSpace(client.AppVersion)) q.Add("appVersion=" + Uri.EscapeDataString(Cut(client.AppVersion, 32)));
        try
        {
            var (status, text) = await RawAsync(HttpMethod.Get, "/account/phone-context?" + string.Join("&", q), null, null, ct).ConfigureAwait(false);
            return (PhoneContextResult.Classify(status, text), status is >= 200 and <= 299 ? text : null);
        }
        catch (PhoneApiException e)
        {
            return (new PhoneContextResult.Unavailable(e.Offline ? "offline" : e.Code), null);
        }
    }

    /// <summary>Attach a transfer note to my current call <paramref name="callKey"/>
    /// (<c>POST /sip/my-transfer-note</c>): the chip code and the wire text, each only when present.</summary>
    public Task MyTransferNoteAsync(string ownerId, string locationId, string callKey, TransferNoteDraft note,
        CancellationToken ct = default)
    {
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["key"] = callKey };
        if (note.Code is { } code) b["code"] = code;
        if (note.WireText is { } text) b["text"] = text;
        return PostAsync("/sip/my-transfer-note", b, _ => true, ct);
    }
}
