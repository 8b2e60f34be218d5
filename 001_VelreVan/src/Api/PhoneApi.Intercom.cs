using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Intercom;
using VelreVan.CallTranslate;
using VelreVan.Intercom;

namespace VelreVan.Api;

/// <summary>The intercom, talk, solo and device-translate calls of the phone API: the
/// <c>/sip/intercom/*</c>, <c>/sip/talk/*</c> and <c>/sip/my-translate/*</c> families, scoped
/// by owner and location like the rest.</summary>
public sealed partial class PhoneApi
{
    // ---------------------------------------------------------------- intercom

    /// <summary>Turn the intercom on for the location; <paramref name="body"/> carries the
    /// needs and consents (<see cref="IntercomEnable.Body"/>).</summary>
    public Task<bool> IntercomEnableAsync(string ownerId, string locationId, JsonObject body,
        CancellationToken ct = default)
        => PostAsync("/sip/intercom/enable", Scoped(ownerId, locationId, body), Ok, ct);

    /// <summary>Open a pairing window for a stand; an open stand (<paramref name="open"/>) is
    /// entered without a code. An empty label is not sent.</summary>
    public Task<IntercomDevice> IntercomPairStartAsync(string ownerId, string locationId,
        string deviceId, string? label, CancellationToken ct, bool open)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId,
        };
        if (!string.IsNullOrEmpty(label)) b["label"] = label;
        if (open) b["open"] = true;
        return PostAsync("/sip/intercom/pair/start", b, IntercomDevice.Parse, ct);
    }

    /// <summary>Mint or renew the guest code of a guest device; an empty label is not sent.</summary>
    public Task<IntercomDevice> IntercomGuestStartAsync(string ownerId, string locationId,
        string deviceId, bool renew, string? uiLang, CancellationToken ct = default, string? label = null)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId, ["renew"] = renew,
        };
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        if (!string.IsNullOrEmpty(label)) b["label"] = label;
        return PostAsync("/sip/intercom/guest/start", b, IntercomDevice.Parse, ct);
    }

    /// <summary>Accept a visitor's knock on the guest device <paramref name="deviceId"/>.</summary>
    public Task<IntercomDevice> IntercomKnockAcceptAsync(string ownerId, string locationId,
        string knockId, string deviceId, string? uiLang, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["knockId"] = knockId, ["deviceId"] = deviceId,
        };
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        return PostAsync("/sip/intercom/knock/accept", b, IntercomDevice.Parse, ct);
    }

    /// <summary>"Not now" on a knock.</summary>
    public Task<bool> IntercomKnockDismissAsync(string ownerId, string locationId, string knockId,
        CancellationToken ct = default)
        => PostAsync("/sip/intercom/knock/dismiss",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["knockId"] = knockId }, Ok, ct);

    /// <summary>Revoke the code a knock came by. False when the reply says <c>ok:false</c>.</summary>
    public Task<bool> IntercomCodeRevokeAsync(string ownerId, string locationId, string codeId,
        CancellationToken ct = default)
        => PostAsync("/sip/intercom/code/revoke",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["codeId"] = codeId }, Ok, ct);

    /// <summary>The stands of this location and how this station may use them.</summary>
    public Task<TalkStands> IntercomStandsAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/intercom/stands", Scope(ownerId, locationId), TalkStands.Parse, ct);

    /// <summary>Claim a stand for this device; the point's own binding is sent when not empty.</summary>
    public Task<bool> IntercomStandClaimAsync(string ownerId, string locationId, string deviceId,
        CancellationToken ct = default, string pointDeviceId = "")
    {
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId };
        if (pointDeviceId.Length > 0) b["pointDeviceId"] = pointDeviceId;
        return PostAsync("/sip/intercom/stands/claim", b, Ok, ct);
    }

    /// <summary>Whether the intercom can be reached from this call.</summary>
    public Task<FromCallCheck> IntercomFromCallCheckAsync(string ownerId, string locationId,
        CallIntercomRef call, CancellationToken ct = default)
        => PostAsync("/sip/intercom/from-call/check", CallBody(ownerId, locationId, call), FromCallCheck.Parse, ct);

    /// <summary>Join the from-call link as <paramref name="role"/>; the stand side sends the hash
    /// of its secret and its label.</summary>
    public Task<FromCallLink?> IntercomFromCallJoinAsync(string ownerId, string locationId,
        CallIntercomRef call, string role, string deviceId, string? secretHash, string? label,
        CancellationToken ct = default)
    {
        var b = CallBody(ownerId, locationId, call);
        b["role"] = role;
        b["deviceId"] = deviceId;
        if (!string.IsNullOrEmpty(secretHash)) b["secretHash"] = secretHash;
        if (!string.IsNullOrEmpty(label)) b["label"] = label;
        return PostAsync("/sip/intercom/from-call/join", b, FromCallLink.Of, ct);
    }

    /// <summary>Leave the from-call link of this device.</summary>
    public Task<bool> IntercomFromCallCancelAsync(string ownerId, string locationId, string deviceId,
        CancellationToken ct = default)
        => PostAsync("/sip/intercom/from-call/cancel",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["deviceId"] = deviceId }, Ok, ct);

    /// <summary>The from-call link of this device as it stands now; null when there is none.</summary>
    public Task<FromCallLink?> IntercomFromCallPollAsync(string ownerId, string locationId, string deviceId,
        CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        q["deviceId"] = deviceId;
        return GetAsync("/sip/intercom/from-call", q, FromCallLink.Of, ct);
    }

    private static JsonObject CallBody(string ownerId, string locationId, CallIntercomRef call)
    {
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["kind"] = call.Kind };
        if (call.Ext != null) b["ext"] = call.Ext;
        if (call.CloudCallId != null) b["cloudCallId"] = call.CloudCallId;
        return b;
    }

    // ---------------------------------------------------------------- solo

    /// <summary>Whether solo (headset) mode is available here, with the languages to start from.</summary>
    public Task<SoloInfo> IntercomSoloAsync(string ownerId, string locationId, string? uiLang,
        CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        if (!string.IsNullOrEmpty(uiLang)) q["uiLang"] = uiLang!;
        return GetAsync("/sip/intercom/solo", q, SoloInfo.Parse, ct);
    }

    /// <summary>A translation token for one side (<paramref name="dir"/>) of a solo session; the
    /// body is handed to the page as it comes.</summary>
    public Task<JsonNode> IntercomSoloTokenAsync(string ownerId, string locationId, string soloId,
        string dir, string targetLang, string? uiLang, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["soloId"] = soloId,
            ["dir"] = dir, ["targetLang"] = targetLang,
        };
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        return PostAsync("/sip/intercom/solo/token", b, e => JsonNode.Parse(e.GetRawText())!, ct);
    }

    /// <summary>Report one side's usage of a solo session.</summary>
    public Task<bool> IntercomSoloUsageAsync(string ownerId, string locationId, string soloId,
        SoloUsage u, CancellationToken ct = default)
        => PostAsync("/sip/intercom/solo/usage", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["soloId"] = soloId,
            ["dir"] = u.Dir, ["session"] = u.Session,
            ["sentSec"] = Math.Round(u.SentSec, 2, MidpointRounding.AwayFromZero),
            ["heardSec"] = Math.Round(u.HeardSec, 2, MidpointRounding.AwayFromZero),
            ["recvSec"] = Math.Round(u.RecvSec, 2, MidpointRounding.AwayFromZero),
            ["promptTokens"] = u.PromptTokens,
        }, Ok, ct);

    // ---------------------------------------------------------------- talk

    /// <summary>The colleagues and groups this line may talk with.</summary>
    public Task<TalkRoster> TalkRosterAsync(string ownerId, string locationId, CancellationToken ct = default)
        => GetAsync("/sip/talk/roster", Scope(ownerId, locationId), TalkRoster.Parse, ct);

    /// <summary>The open talks of this line.</summary>
    public Task<IReadOnlyList<TalkChannel>> TalkListAsync(string ownerId, string locationId,
        CancellationToken ct = default)
        => GetAsync("/sip/talk", Scope(ownerId, locationId), TalkChannel.ListOf, ct);

    /// <summary>One talk by id.</summary>
    public Task<TalkChannel> TalkGetAsync(string ownerId, string locationId, string talkId,
        CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        q["talkId"] = talkId;
        return GetAsync("/sip/talk/get", q, TalkChannel.Parse, ct);
    }

    /// <summary>Open a talk with an extension, or in a group when <paramref name="group"/> is given.</summary>
    public Task<TalkChannel> TalkStartAsync(string ownerId, string locationId, string extension,
        string? group, string? uiLang, CancellationToken ct = default)
    {
        var b = new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId };
        if (!string.IsNullOrEmpty(extension)) b["ext"] = extension;
        if (!string.IsNullOrEmpty(group)) b["group"] = group;
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        return PostAsync("/sip/talk/start", b, TalkChannel.Parse, ct);
    }

    /// <summary>Leave a talk.</summary>
    public Task<bool> TalkStopAsync(string ownerId, string locationId, string talkId,
        CancellationToken ct = default)
        => PostAsync("/sip/talk/stop",
            new JsonObject { ["locationId"] = locationId, ["ownerId"] = ownerId, ["talkId"] = talkId }, Ok, ct);

    /// <summary>A translation token toward <paramref name="targetLang"/> in a talk.</summary>
    public Task<TalkToken> TalkTokenAsync(string ownerId, string locationId, string talkId,
        string targetLang, string? uiLang, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["talkId"] = talkId, ["targetLang"] = targetLang,
        };
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        return PostAsync("/sip/talk/token", b, TalkToken.Parse, ct);
    }

    /// <summary>Report this leg's usage in a talk, in the epoch of its token.</summary>
    public Task<bool> TalkUsageAsync(string ownerId, string locationId, string talkId, int epoch,
        IcomUsage u, CancellationToken ct = default)
        => PostAsync("/sip/talk/usage", new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["talkId"] = talkId,
            ["epoch"] = epoch, ["session"] = u.Session,
            ["sentSec"] = Math.Round(u.SentSec, 2, MidpointRounding.AwayFromZero),
            ["heardSec"] = Math.Round(u.HeardSec, 2, MidpointRounding.AwayFromZero),
            ["recvSec"] = Math.Round(u.RecvSec, 2, MidpointRounding.AwayFromZero),
            ["promptTokens"] = u.PromptTokens,
        }, Ok, ct);

    // ---------------------------------------------------------------- live translation, more

    /// <summary>Answer a translate offer; a null <paramref name="offerId"/> answers the one on
    /// screen (and, accepted, extends the session).</summary>
    public Task<TranslateStatus> AnswerMyTranslateAsync(string ownerId, string locationId,
        string callRef, string? offerId, bool accept, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["callRef"] = callRef, ["accept"] = accept,
        };
        if (!string.IsNullOrEmpty(offerId)) b["offerId"] = offerId;
        return PostAsync("/sip/my-translate/answer", b, TranslateStatus.Parse, ct);
    }

    /// <summary>The server's view of translation on a cloud call this device hosts.</summary>
    public Task<JsonElement> MyTranslateDeviceAsync(string ownerId, string locationId, string callId,
        string? uiLang, CancellationToken ct = default)
    {
        var q = Scope(ownerId, locationId);
        q["callId"] = callId;
        if (!string.IsNullOrEmpty(uiLang)) q["uiLang"] = uiLang!;
        return GetAsync("/sip/my-translate/device", q, e => e.Clone(), ct);
    }

    /// <summary>A token for the engine on this device's cloud call. A refusal is returned as its
    /// status (0 when offline) with the reply body, for the engine to read.</summary>
    public async Task<(int Status, JsonObject? Json)> MyTranslateDeviceTokenAsync(string ownerId,
        string locationId, string callId, string targetLang, string? uiLang, CancellationToken ct = default)
    {
        var b = new JsonObject
        {
            ["locationId"] = locationId, ["ownerId"] = ownerId, ["callId"] = callId, ["targetLang"] = targetLang,
        };
        if (!string.IsNullOrEmpty(uiLang)) b["uiLang"] = uiLang;
        try
        {
            var j = await PostAsync("/sip/my-translate/device/token", b,
                e => JsonNode.Parse(e.GetRawText()) as JsonObject, ct).ConfigureAwait(false);
            return (200, j);
        }
        catch (PhoneApiException e)
        {
            return (e.Status, e.Body is { } body ? JsonNode.Parse(body.GetRawText()) as JsonObject : null);
        }
    }

    /// <summary>Report the engine's usage on this device's cloud call; the engine's own fields
    /// are sent as they come.</summary>
    public Task<bool> MyTranslateDeviceUsageAsync(string ownerId, string locationId, string callId,
        JsonObject usage, CancellationToken ct = default)
    {
        var b = (JsonObject)usage.DeepClone();
        b["locationId"] = locationId;
        b["ownerId"] = ownerId;
        b["callId"] = callId;
        return PostAsync("/sip/my-translate/device/usage", b, Ok, ct);
    }

    // ---------------------------------------------------------------- helpers

    private static JsonObject Scoped(string ownerId, string locationId, JsonObject body)
    {
        var b = (JsonObject)body.DeepClone();
        b["locationId"] = locationId;
        b["ownerId"] = ownerId;
        return b;
    }

    /// <summary>False only when the reply says <c>ok:false</c>.</summary>
    private static bool Ok(JsonElement e) =>
        !e.TryGetProperty("ok", out var v) || v.ValueKind != JsonValueKind.False;
}
