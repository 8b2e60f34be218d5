using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Calls;

/// <summary>One point on the connect progress bar. The order is the order callers move through.</summary>
public enum ConnectPhase
{
    /// <summary>The tap is going out — the server is sending PA a command.</summary>
    Preparing,
    /// <summary>The desk phone is ringing; pick it up and the client gets the call.</summary>
    CallingYou,
    /// <summary>You picked up; the client's number is being dialled.</summary>
    Dialing,
    /// <summary>You and the client are on the line.</summary>
    Connected,
    /// <summary>The call is over.</summary>
    Ended,
    /// <summary>Nothing came of it — <see cref="ConnectProgress.Reason"/> says why.</summary>
    Failed
}

/// <summary>Where one connect stands.</summary>
/// <param name="Reason">Set only when <see cref="Phase"/> is <see cref="ConnectPhase.Failed"/>.</param>
public sealed record ConnectProgress(ConnectPhase Phase, string? Reason = null)
{
    /// <summary>No further phase will follow — the panel only holds this for a moment.</summary>
    public bool Terminal => Phase is >= ConnectPhase.Connected;

    /// <summary>Hanging up still stops the call before the client's leg is dialled.</summary>
    public bool Cancellable => Phase <= ConnectPhase.CallingYou;

    /// <summary>
    /// Cancellation is carried as a Failed phase with a reserved reason rather than its own phase,
    /// so the panel can word it apart from a real failure.
    /// </summary>
    public bool Cancelled => Phase == ConnectPhase.Failed && Reason == ConnectFlow.ReasonCancelled;
}

/// <summary>
/// The two-step callback, separated from the phone.
///
/// Everything here is a pure function: the progress a poll implies, what that is called
/// in words, why a tap can or cannot be made, and whether something is open at all.
/// </summary>
public static class ConnectFlow
{
    /// <summary>
    /// Kept as a shared limit for callers; nothing in this file reads it.
    /// </summary>
    public const int MaxNotFound = 3;
    /// <summary>
    /// Must stay distinct from every code the server or PA sends, since Cancelled and ReasonKey
    /// both match on it exactly.
    /// </summary>
    public const string ReasonCancelled = "cancelled";
    /// <summary>
    /// Worded the same as an offline PBX in ReasonKey.
    /// </summary>
    public const string ReasonNoAnswerFromPbx = "no_answer_from_pbx";
    public const string OrderKey = "CmOrderConnect";
    /// <summary>
    /// A reason carrying this prefix is already a text key from PA and is shown as is; ReasonKey
    /// strips it, FailureCode adds it. For example "pa:SomeKey" is shown as "SomeKey".
    /// </summary>
    public const string PaReasonPrefix = "pa:";

    /// <summary>Whether to offer the connect at all — PA's line offers it and the number is external.</summary>
    public static bool Offered(PhoneClickLine? line, string? number) =>
        line is not null && line.ConnectOffered && CallVia.IsExternal(number);

    /// <summary>
    /// The offer's caption: the connect button for the line's number when it has numbers,
    /// the order prompt otherwise.
    /// </summary>
    public static PhoneText OfferLabel(PhoneClickLine line) =>
        line.Numbers.Count > 0
            ? ButtonLabel(CallWays.SingleLast4(line))
            : PhoneText.Of(OrderKey);

    /// <summary>
    /// The order is in and has not been carried out yet — PA and the line are seconds apart,
    /// so the answer can lag what the operator just set.
    /// </summary>
    public static bool OfferPending(PhoneClickLine line) =>
        !line.CanOrder && (line.ConnectPending || line.ManualPending);

    /// <summary>
    /// Where a status stands. The coarse <see cref="PhoneClickStatus.Stage"/> is the
    /// server's preferred reading; the raw state (`ringing`, `failed`) is the fallback for
    /// one that has not learned a phase yet.
    /// </summary>
    public static ConnectProgress ProgressOf(PhoneClickStatus s) =>
        s.Stage switch
        {
            "queued" or "sent" => new ConnectProgress(ConnectPhase.Preparing),
            "calling_you" => new ConnectProgress(ConnectPhase.CallingYou),
            "dialing_client" => new ConnectProgress(ConnectPhase.Dialing),
            "connected" => new ConnectProgress(ConnectPhase.Connected),
            "ended" => new ConnectProgress(ConnectPhase.Ended),
            "failed" => new ConnectProgress(ConnectPhase.Failed, s.Reason),
            _ => s.State switch
            {
                "ringing" => new ConnectProgress(ConnectPhase.CallingYou),
                "failed" => new ConnectProgress(ConnectPhase.Failed, s.Reason),
                _ => new ConnectProgress(ConnectPhase.Preparing)
            }
        };

    /// <summary>
    /// A poll's reading, folded onto what is already shown. Two rules: phases only move
    /// forward (a coarse read can skip CallingYou when the desk rings and is answered
    /// inside one poll), and a terminal result stays until the command says otherwise.
    /// </summary>
    public static ConnectProgress Advance(ConnectProgress prev, ConnectProgress next) =>
        prev.Terminal
            ? prev
            : next.Terminal || next.Phase >= prev.Phase
                ? next
                : prev;

    /// <summary>
    /// A failure reason as the flag words it. PA's own sentence passes through when there
    /// is one.
    /// </summary>
    public static string ReasonKey(string? code) => code switch
    {
        "you_no_answer" => "CbWhyYouNoAnswer",
        "you_busy" => "CbWhyYouBusy",
        "you_unreachable" => "CbWhyYouUnreachable",
        "client_busy" or "extension_busy" => "CbWhyOtherBusy",
        "client_no_answer" => "CbWhyOtherNoAnswer",
        "client_unreachable" => "CbWhyOtherUnreachable",
        "outbound_denied" => "CbWhyOutboundDenied",
        "outbound_limit" or "rate_limited" or "too_many_requests" => "CbWhyOutboundLimit",
        "policy_disabled" => "CbWhyPolicyOff",
        "device_unknown" or "connection_disabled" => "CbWhyNumberOff",
        "number_denied" => "CbWhyNumberDenied",
        "number_invalid" or "number_short" => "CbWhyNumberInvalid",
        "internal_only" => "CbWhyInternalOnly",
        "pbx_offline" or "device_offline" or ReasonNoAnswerFromPbx => "CbWhyPbxOffline",
        // Cancel is a newer command than the PBX side; a PBX that cannot answer it yet sends
        // the same verb, which is a PBX-side update as much as a server one.
        "pbx_unsupported" or "device_unsupported" or "cancel_unsupported" => "LineAfterPbxUpdate",
        "too_late" => "CbWhyTooLate",
        "manual_disabled" => "CmWhyManualOff",
        "my_phone_invalid" => "CmWhyMyPhoneInvalid",
        "same_number" => "CmWhySameNumber",
        ReasonCancelled => "CbCancelled",
        "offline" => "NoInternet",
        _ when code is not null && code.StartsWith(PaReasonPrefix, StringComparison.Ordinal) => code[PaReasonPrefix.Length..],
        _ => "CbWhyGeneric"
    };

    /// <summary>The panel's words for a progress: a title and, where there is one, a detail line.</summary>
    public static (PhoneText Title, PhoneText? Detail) Text(ConnectProgress p, string last4, string number, bool fast) =>
        p.Phase switch
        {
            ConnectPhase.Preparing => (PhoneText.Of("CbPreparing"), PhoneText.Of(fast ? "CbVoicemailNote" : "CbSlowStart")),
            ConnectPhase.CallingYou => (PhoneText.Of("CbCallingYou", ("last4", last4), ("number", number)), PhoneText.Of("CbVoicemailNote")),
            ConnectPhase.Dialing => (PhoneText.Of("CbDialing", ("number", number)), PhoneText.Of("CbHangUpToStop")),
            ConnectPhase.Connected => (PhoneText.Of("CbConnected", ("number", number)), null),
            ConnectPhase.Ended => (PhoneText.Of("CbEnded"), null),
            _ when p.Cancelled =>
                (PhoneText.Of("CbCancelled"), null),
            _ =>
                (PhoneText.Of("CbFailed"), PhoneText.Of(ReasonKey(p.Reason)))
        };

    /// <summary>The button caption before anything is tapped.</summary>
    public static PhoneText ButtonLabel(string last4) => PhoneText.Of("CbConnectVia", ("last4", last4));

    /// <summary>
    /// A request that did not come back with the server's word. Two kinds, kept apart so the
    /// panel says what actually happened: PA refused and its sentence is shown as such,
    /// whereas the request never arrived and the words for <c>offline</c> say that.
    /// </summary>
    public static string FailureCode(Exception e) => e switch
    {
        PaOpException pa => PaReasonPrefix + (pa.Result.StringKey ?? "PaReasonNeedsPbx"),
        PhoneApiException { Offline: true } => "offline",
        PhoneApiException { Code: { Length: > 0 } code } => code,
        PhoneApiException { Status: 429 } => "rate_limited",
        PhoneApiException api => "http_" + api.Status,
        _ => "error"
    };

    /// <summary>How long between status polls while a click is in flight.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(1500);

    /// <summary>A click that has produced nothing by this point is not going to — the panel says so rather than spinning.</summary>
    public static readonly TimeSpan MaxPoll = TimeSpan.FromMinutes(4);
}

/// <summary>What the flow needs from the outside: PA's open lines and the tap itself.</summary>
public interface IConnectBackend
{
    /// <summary>
    /// The lines listing needs only the owner, not a location or command.
    /// </summary>
    Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct);

    /// <summary>
    /// Start a connect. <paramref name="connectionId"/> picks which of the operator's numbers
    /// the client call leaves from; <paramref name="via"/> is the line to use, "" meaning the
    /// line default.
    /// </summary>
    Task<PhoneClickStarted> ConnectAsync(string ownerId, string locationId, string number,
        string connectionId, string via, CancellationToken ct);

    /// <summary>
    /// Start a connect through the operator's own phone, <paramref name="myPhone"/>.
    /// </summary>
    Task<PhoneClickStarted> ConnectManualAsync(string ownerId, string locationId, string number,
        string myPhone, string via, CancellationToken ct);
    /// <summary>
    /// Polled every Poll interval until MaxPoll; each reading is folded through Advance so a late
    /// or out-of-order response never moves the bar backwards.
    /// </summary>
    Task<PhoneClickStatus> StatusAsync(string ownerId, string locationId, string commandId, CancellationToken ct);

    /// <summary>Ask PA to put the desk phone down.</summary>
    Task<PhoneClickCancel> CancelAsync(string ownerId, string locationId, string commandId, CancellationToken ct);
}

/// <summary>
/// A thin pass-through to PhoneApi; the api methods take the token before via, so the argument
/// order differs from this interface.
/// </summary>
public sealed class ApiConnectBackend(PhoneApi api) : IConnectBackend
{
    /// <summary>
    /// Owner-scoped, like the interface method.
    /// </summary>
    public Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct) =>
        api.MyCallLinesAsync(ownerId, ct);

    /// <summary>
    /// An empty via is passed through unchanged and means the line default.
    /// </summary>
    public Task<PhoneClickStarted> ConnectAsync(string ownerId, string locationId, string number,
        string connectionId, string via, CancellationToken ct) =>
        api.MyCallConnectAsync(ownerId, locationId, number, connectionId, ct, via);

    /// <summary>
    /// myPhone goes to the server as given; any check that it is a valid or different number shows
    /// up later as the my_phone_invalid or same_number reasons.
    /// </summary>
    public Task<PhoneClickStarted> ConnectManualAsync(string ownerId, string locationId,
        string number, string myPhone, string via, CancellationToken ct) =>
        api.MyCallConnectManualAsync(ownerId, locationId, number, myPhone, ct, via);

    /// <summary>
    /// Each call is one poll; the result is read by ProgressOf.
    /// </summary>
    public Task<PhoneClickStatus> StatusAsync(string ownerId, string locationId, string commandId, CancellationToken ct) =>
        api.MyCallStatusAsync(ownerId, locationId, commandId, ct);

    /// <summary>
    /// Only meaningful while Cancellable holds; once the client's leg is dialled, hanging up is the
    /// way to stop.
    /// </summary>
    public Task<PhoneClickCancel> CancelAsync(string ownerId, string locationId, string commandId, CancellationToken ct) =>
        api.MyCallCancelAsync(ownerId, locationId, commandId, ct);
}

/// <summary>
/// What the panel shows while this device waits on a one-click callback.
/// </summary>
/// <param name="Number">Raw digits of the client's number.</param>
/// <param name="Last4">The last four digits the panel shows.</param>
/// <param name="Progress">What is shown right now. Null until the first poll has been read.</param>
/// <param name="Cancelling">The button is settling; further taps do nothing.</param>
public sealed record ConnectSession(
    string Number,
    string Last4,
    string LocationId,
    string? CommandId = null,
    bool Fast = true,
    ConnectProgress? Progress = null,
    bool Cancelling = false,
    string? NoticeCode = null,
    bool Manual = false)
{
    /// <summary>What the panel is in right now — nothing yet means the click is going out.</summary>
    public ConnectProgress Step => Progress ?? new ConnectProgress(ConnectPhase.Preparing);
    /// <summary>
    /// A cancel needs the command id from the started call, so it stays off while the click is
    /// still going out, and Cancelling blocks a second tap.
    /// </summary>
    public bool CanCancel => Step.Cancellable && CommandId is not null && !Cancelling;
}
