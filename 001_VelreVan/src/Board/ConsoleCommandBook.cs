using VelreVan.Api;
using VelreVan.Offline;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// The lifecycle of a command for display.
///
///   Idle → Sending → Accepted → Applied     (the board later shows the state the
///                                            command set)
///          Sending → Applied                (the outcome or the current board already
///                                            shows it, or the command is a reservation)
///          ↘ Sending → Failed              (a rejection, or no server)
/// </summary>
public sealed record ConsoleCommandStatus(
    ConsoleCommand Command,
    PhoneSsCommandState State,
    string? ErrorCode,
    long ChangedAtMs,
    int? Sent = null)
{
    public bool InFlight => State is PhoneSsCommandState.Sending;

    /// <summary>
    /// The failure key of this status. Null when the command wasn't refused.
    /// </summary>
    public string? FailureKey =>
        State is PhoneSsCommandState.Failed ? ConsoleModel.FailureKey(ErrorCode) : null;
}

/// <summary>
/// The outcome of one resolved command.
/// </summary>
public sealed record ConsoleCommandOutcome(
    bool Applied,
    int? Sent = null,
    PhoneSelfPause? SelfPause = null,
    PhoneDndControl? DndControl = null);

/// <summary>
/// One refusal, flattened to what a human sees. Code is the machine token; Revoked
/// mirrors 403.
/// </summary>
public sealed class ConsoleCommandError : Exception
{
    public ConsoleCommandError(string code, bool revoked = false) : base(code)
    {
        Code = code;
        Revoked = revoked;
    }

    public string Code { get; }

    public bool Revoked { get; }

    /// <summary>
    /// Any thrown thing → a refusal. Unknown failure = network: the dialog never
    /// shows a raw exception.
    /// </summary>
    public static ConsoleCommandError Of(Exception e) => e switch
    {
        ConsoleCommandError ce => ce,
        PaOpException px => new(px.Result.Code ?? "unavailable"),
        PhoneApiException p => new(
            p.Offline ? "network"
            : p.NotDeployed ? "server_old"
            : p.Code.Length > 0 ? p.Code
            : "http_" + p.Status,
            p.Status == 403),
        _ => new("network"),
    };
}

/// <summary>
/// Every in-flight and recently-resolved command and its CURRENT display state, by
/// command key. Pure: the view calls Observe on every board refresh and may call
/// Prune on its own clock.
///
/// An epoch change, a location change or a denied board resets everything.
/// </summary>
public sealed class ConsoleCommandBook
{
    public const long ShowDoneMs = 6_000;
    public const long ShowFailedMs = 10_000;

    public long Epoch { get; private set; }

    public string? LocationId { get; private set; }

    public IReadOnlyDictionary<string, ConsoleCommandStatus> Statuses => _statuses;

    /// <summary>
    /// Adopt a new board and settle what it proves. Returns whether anything
    /// changed.
    /// </summary>
    public bool Observe(BoardView v, long nowMs)
    {
        // A reset wipes statuses without pruning, so the return only says whether any were shown;
        // commands still in flight lose their status and their later Finish is ignored.
        if (v.Epoch != Epoch || v.LocationId != LocationId || v.Status == BoardStatus.Denied)
        {
            var had = _statuses.Count > 0;
            Epoch = v.Epoch;
            LocationId = v.LocationId;
            _statuses = new(StringComparer.Ordinal);
            return had;
        }

        var changed = false;
        // Observe builds a copy and swaps it in, never editing the dictionary it iterates.
        var next = new Dictionary<string, ConsoleCommandStatus>(_statuses, StringComparer.Ordinal);

        // An accepted command is Applied once the snapshot shows the state it set.
        foreach (var (key, s) in _statuses)
        {
            // Only Accepted statuses are promoted; Sending ones wait for Finish, and Failed ones
            // never become Applied.
            if (s.State is not PhoneSsCommandState.Accepted || !s.Command.Applied(v.Snapshot, nowMs)) continue;

            next[key] = s with { State = PhoneSsCommandState.Applied, ErrorCode = null, ChangedAtMs = nowMs };
            changed = true;
        }

        _statuses = next;
        // Prune runs after promotion, so a status promoted now starts its ShowDoneMs window at
        // nowMs and survives this call.
        return Prune(nowMs) || changed;
    }

    /// <summary>
    /// The monitor is committing: park this command in flight. Null when the SAME
    /// command is already in flight.
    /// </summary>
    public long? Begin(ConsoleCommand cmd, long nowMs)
    {
        // A resolved status for the same key is replaced, so retrying a failed command clears its
        // error at once.
        if (_statuses.TryGetValue(cmd.Key, out var existing) && existing.InFlight) return null;
        _statuses = new(_statuses, StringComparer.Ordinal)
        {
            [cmd.Key] = new(cmd, PhoneSsCommandState.Sending, null, nowMs)
        };
        // The caller hands this epoch back to Finish, which is how a reply from an older session
        // is recognised.
        return Epoch;
    }

    /// <summary>
    /// Report a command's outcome: accepted clears the error. Ignored when the status
    /// is gone, superseded (a different command now for this key), no longer in
    /// flight, or the epoch changed mid-flight.
    /// </summary>
    public bool Finish(
        ConsoleCommand cmd, long forEpoch, ConsoleCommandOutcome? outcome, Exception? error,
        BoardSnapshot snapshot, long nowMs)
    {
        // Every guard here drops the report silently: an epoch reset, a prune, or a newer Begin
        // for the same key leaves a stale reply nothing to overwrite.
        if (forEpoch != Epoch
            || !_statuses.TryGetValue(cmd.Key, out var existing)
            || existing.Command != cmd || !existing.InFlight)
        {
            return false;
        }

        // A reservation skips Accepted and is shown Applied at once; otherwise the command stays
        // Accepted until Observe sees a snapshot that proves it.
        var next = outcome is not null
            ? new ConsoleCommandStatus(
                cmd,
                outcome.Applied || cmd.Applied(snapshot, nowMs) || cmd is ConsoleCommand.Reserve
                    ? PhoneSsCommandState.Applied
                    : PhoneSsCommandState.Accepted,
                null,
                nowMs,
                outcome.Sent)
            : new ConsoleCommandStatus(
                cmd, PhoneSsCommandState.Failed, ConsoleCommandError.Of(error ?? new()).Code, nowMs);

        _statuses = new(_statuses, StringComparer.Ordinal) { [cmd.Key] = next };
        return true;
    }

    /// <summary>
    /// Drop resolutions whose display time has elapsed. Returns whether
    /// anything was removed.
    /// </summary>
    public bool Prune(long nowMs)
    {
        var before = _statuses.Count;
        // Sending and Accepted never expire here, only Applied and Failed. Applied at 1,000 shows
        // until 7,000; Failed at 1,000 until 11,000.
        _statuses = _statuses
            .Where(kv => kv.Value.State switch
            {
                PhoneSsCommandState.Applied => nowMs - kv.Value.ChangedAtMs < ShowDoneMs,
                PhoneSsCommandState.Failed => nowMs - kv.Value.ChangedAtMs < ShowFailedMs,
                _ => true,
            })
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // Filtering only removes entries, so a count change means something was dropped.
        return _statuses.Count != before;
    }

    private Dictionary<string, ConsoleCommandStatus> _statuses = new(StringComparer.Ordinal);
}
