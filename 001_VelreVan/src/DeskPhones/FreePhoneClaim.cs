namespace VelreVan.DeskPhones;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Calls;

/// <summary>
/// Claiming a system <b>free phone</b> as <b>my</b> line during a live,
/// incoming call: the call's face carries a button while the call is up
/// and names a free phone, and one tap posts the claim.
/// </summary>
public static partial class FreePhoneClaim
{
    /// <summary>The request header name for free-phone claims.</summary>
    public const string Header = "X-Garvora-Free-Phone";

    /// <summary>The push body field that names the phone id.</summary>
    public const string PushField = "fp";

    public const string Path = "/sip/my-device/phones/claim";
    public const string ElementId = "call.claimDeskPhone";

    /// The phone-id shape: <c>dp-</c> followed by 4-40 lowercase letters
    /// and digits. The gate for a push's <see cref="PushField"/>, so a
    /// free-text field is never taken as an id.
    [GeneratedRegex("^dp-[0-9a-z]{4,40}$")]
    private static partial Regex PhoneIdRe();

    /// <summary>A token trimmed, or <c>null</c> when not a phone id.</summary>
    public static string? Parse(string? raw)
    {
        // Surrounding whitespace is trimmed first, so " dp-ab12 " passes as "dp-ab12"; null input
        // stays null.
        var t = raw?.Trim();
        return t != null && PhoneIdRe().IsMatch(t) ? t : null;
    }

    /// <summary>
    /// Whether this call's face carries the button: an incoming, active
    /// call that names a free phone.
    /// </summary>
    public static bool Offered(PhoneCallView? call)
        => call is { Outgoing: false, IsActive: true, FreePhone: not null };

    /// <summary>
    /// The request key a call's claim is filed under: the PBX call id (or
    /// the call's own id) with every character outside
    /// <c>[A-Za-z0-9._:-]</c> dropped, cut to 94 characters and prefixed,
    /// so a retry of the same act keys the same.
    /// </summary>
    public static string RequestId(PhoneCallView call)
    {
        // Only ASCII letters, digits and - . : _ survive, so "a b/c" becomes "abc".
        var key = new string((call.PbxCallId ?? call.Id)
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_').ToArray());
        // A key stripped to nothing still yields "claim-call" rather than a bare prefix.
        if (key.Length == 0) key = "call";
        // With the six-character prefix the id never exceeds 100 characters, and a 120-character
        // key keeps its first 94.
        return "claim-" + (key.Length > 94 ? key[..94] : key);
    }

    /// <summary>
    /// The state a refused claim begets - mapped from the server's
    /// <c>code</c> word, not its free <c>reason</c> text. An unknown code,
    /// or an error with no code, is a
    /// <see cref="FreePhoneClaimStage.Failed"/>.
    /// </summary>
    public static FreePhoneClaimState Refusal(Exception e) => (e is PhoneApiException { Code: var code } ? code : null) switch
    {
        "phone_taken" => new FreePhoneClaimState(FreePhoneClaimStage.Refused, "DphClaimTaken"),
        "policy_off" => new FreePhoneClaimState(FreePhoneClaimStage.Refused, "DphClaimPolicyOff"),
        "not_allowed" => new FreePhoneClaimState(FreePhoneClaimStage.Refused, "DphClaimNotAllowed"),
        "limit" => new FreePhoneClaimState(FreePhoneClaimStage.Refused, "DphClaimLimit"),
        // gone between the display and the tap
        "no_live_call" => new FreePhoneClaimState(FreePhoneClaimStage.Failed, "DphClaimNoCall"),
        _ => new FreePhoneClaimState(FreePhoneClaimStage.Failed, "DphClaimFailed")
    };

    /// <summary>
    /// What a 200 begets - claimed, or already held - and the line label
    /// it names: the server's label, else the call's name or number.
    /// </summary>
    public static FreePhoneClaimState Success(FreePhoneClaimed r, PhoneCallView call)
        => r.Already
            ? new FreePhoneClaimState(FreePhoneClaimStage.Already, "DphClaimAlready", r.Label)
            : new FreePhoneClaimState(FreePhoneClaimStage.Done, "DphClaimDone",
                !string.IsNullOrWhiteSpace(r.Label) ? r.Label : call.Name ?? call.Number);

    /// <summary>The JSON body a claim sends.</summary>
    public static JsonObject Body(FreePhoneClaimRequest r)
    {
        var o = new JsonObject
        {
            ["locationId"] = r.LocationId,
            ["ownerId"] = r.OwnerId,
            ["phoneId"] = r.PhoneId,
            ["requestId"] = r.RequestId
        };
        // the ring key is only sent when there is one
        if (!string.IsNullOrEmpty(r.RingKey)) o["ringKey"] = r.RingKey;
        return o;
    }

    /// <summary>What a 200's body names.</summary>
    public static FreePhoneClaimed Claimed(JsonElement o, string phoneId) => new(
        PhoneJson.Str(o, "phoneId") ?? phoneId,
        PhoneJson.Str(o, "label"),
        PhoneJson.Str(o, "operatorId"),
        PhoneJson.Str(o, "extension"),
        PhoneJson.Bool(o, "already") == true,
        PhoneJson.Bool(o, "replay") == true);

}

/// <summary>What the server answered to a granted claim.</summary>
public sealed record FreePhoneClaimed(
    string PhoneId, string? Label, string? OperatorId, string? Extension,
    bool Already, bool Replay);

/// <summary>One claim as it is posted.</summary>
public sealed record FreePhoneClaimRequest(
    string OwnerId, string LocationId, string PhoneId, string? RingKey,
    string RequestId);

/// <summary>
/// What one tap of THIS call's claim button shows, clients repaint from.
///
/// Enabledness is not a separate field to drift from: whether a tap
/// acts is derived from the stage - ready and failed say try again;
/// every other stage refuses one.
/// </summary>
public sealed record FreePhoneClaimState(
    FreePhoneClaimStage Stage,
    string? MessageKey = null, string? Label = null)
{
    /// <summary>The idle face every claimable call opens at.</summary>
    public static readonly FreePhoneClaimState Ready = new(FreePhoneClaimStage.Ready);

    /// <summary>Whether the call's face carries the button at all.</summary>
    public bool ShowsButton => Stage is FreePhoneClaimStage.Ready
        or FreePhoneClaimStage.Busy or FreePhoneClaimStage.Failed;

    /// <summary>Whether a tap acts rather than refusing again.</summary>
    public bool CanPress => Stage is FreePhoneClaimStage.Ready or FreePhoneClaimStage.Failed;
}

/// <summary>
/// The claim button's state per call, keyed by call id and capped at
/// <see cref="MaxCalls"/> entries.
/// </summary>
public sealed class FreePhoneClaims(
    Func<FreePhoneClaimRequest, CancellationToken, Task<FreePhoneClaimed>> post,
    Func<PhoneCallView, (string OwnerId, string LocationId)?> placeOf)
{
    private readonly Func<FreePhoneClaimRequest, CancellationToken, Task<FreePhoneClaimed>> post = post;
    private readonly Func<PhoneCallView, (string OwnerId, string LocationId)?> placeOf = placeOf;

    private readonly Dictionary<string, FreePhoneClaimState> _state = new(StringComparer.Ordinal);
    private const int MaxCalls = 32;

    /// <summary>
    /// Told when a call's state changes - which call. Clients repaint
    /// that call from <see cref="StateOf"/>.
    /// </summary>
    public event Action<string>? Changed;

    /// <summary>A claim the server granted or found already held.</summary>
    public event Action<FreePhoneClaimed>? Claimed;

    /// <summary>
    /// What a call's button shows - <c>null</c> when it carries none: not
    /// claimable, or a button state kept for a call no longer offered.
    /// </summary>
    public FreePhoneClaimState? StateOf(PhoneCallView call)
    {
        // A stored state that shows a button is hidden once the call is no longer offered, while
        // Done, Already and Refused stay visible after the call changes.
        if (_state.TryGetValue(call.Id, out var s))
            return s.ShowsButton && !FreePhoneClaim.Offered(call) ? null : s;
        return FreePhoneClaim.Offered(call) ? FreePhoneClaimState.Ready : null;
    }

    /// <summary>
    /// One tap: POST the claim and record the answer. Acts only when the
    /// state allows a press and the call names a free phone - anything
    /// else is shown again, unacted. <paramref name="ct"/> cancels the
    /// request; a cancel is recorded as a failure.
    /// </summary>
    public async Task<FreePhoneClaimState> ClaimAsync(
        PhoneCallView call, CancellationToken ct = default)
    {
        // A tap while Busy, Done, Already or Refused, or on a call naming no phone, returns the
        // current face and posts nothing.
        if (StateOf(call) is not { CanPress: true }
            || call.FreePhone is not { } phoneId)
            return StateOf(call)!;
        // without a place the device has nothing to claim into
        if (placeOf(call) is not { } place)
        {
            // The state is set through Set so Changed fires and the cap holds; it is then read
            // back, because Set may have trimmed other entries but never this one.
            Set(call.Id, new FreePhoneClaimState(FreePhoneClaimStage.Failed, "DphClaimFailed"));
            return _state[call.Id];
        }
        // Busy is set before the await, so a second tap during the request finds CanPress false
        // and posts nothing.
        Set(call.Id, new FreePhoneClaimState(FreePhoneClaimStage.Busy));

        FreePhoneClaimed? ok = null;
        FreePhoneClaimState answer;
        try
        {
            // RequestId depends only on the call, so a retry after Failed sends the same key for
            // the same act.
            ok = await post(new FreePhoneClaimRequest(
                place.OwnerId, place.LocationId, phoneId, call.RingKey,
                FreePhoneClaim.RequestId(call)), ct);
            answer = FreePhoneClaim.Success(ok, call);
        }
        catch (Exception e) when (e is PhoneApiException or HttpRequestException
            or TaskCanceledException or IOException)
        {
            // Only transport, cancel and API errors are turned into a state; any other exception
            // escapes and leaves the call Busy.
            answer = FreePhoneClaim.Refusal(e);
        }

        Set(call.Id, answer);
        // Claimed fires after the state is stored, so a handler that reads StateOf sees the final
        // answer.
        if (ok is not null) Claimed?.Invoke(ok);
        return answer;
    }

    /// <summary>
    /// Drops a call's state. Fires <see cref="Changed"/> when there was
    /// one.
    /// </summary>
    public void Forget(string callId)
    {
        // Changed fires only when an entry was actually removed, so forgetting an unknown call is
        // silent.
        if (_state.Remove(callId))
            Changed?.Invoke(callId);
    }

    private void Set(string callId, FreePhoneClaimState s)
    {
        _state[callId] = s;
        // Past 32 entries, entries other than the one just set are evicted, in the dictionary's
        // enumeration order.
        while (_state.Count > MaxCalls)
        {
            var old = _state.Keys.FirstOrDefault(k => k != callId);
            // A dictionary holding only the current call has nothing to evict, so the loop stops
            // instead of spinning.
            if (old is null) break;
            _state.Remove(old);
        }
        Changed?.Invoke(callId);
    }
}

/// <summary>
/// The stage of one call's claim button - the canned text each client
/// labels it with follows from the stage.
/// </summary>
public enum FreePhoneClaimStage
{
    /// <summary>Claim mine; a tap acts.</summary>
    Ready,
    /// <summary>
    /// Request in flight; the button shows but a tap does nothing.
    /// </summary>
    Busy,
    /// <summary>
    /// Granted; the button is gone and the message names the line.
    /// </summary>
    Done,
    /// <summary>
    /// The server found the phone already held; there is no button.
    /// </summary>
    Already,
    /// <summary>Refused with a server code word.</summary>
    Refused,
    /// <summary>No known code word, or an error with no refusal body - re-tappable.</summary>
    Failed,
}
