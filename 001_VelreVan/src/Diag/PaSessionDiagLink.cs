using System.Text.Json.Nodes;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Diag;

/// <summary>
/// Client implementation over one <see cref="IPaPhoneChannel"/>.
/// <para>
/// 1. The channel's hold() stays up across the whole upload.
/// </para>
/// <para>
/// 2. file.close is only sent once the channel reports no uploads in flight (or a timeout
///    elapses); a close answered with reason "pending" is retried with a short backoff.
/// </para>
/// </summary>
public sealed class PaSessionDiagLink : IPaDiagLink
{
    public PaSessionDiagLink(IPaPhoneChannel channel,
                             Func<long, CancellationToken, Task>? delay = null)
    {
        _channel = channel;
        _delay = delay ?? ((ms, token) => Task.Delay(TimeSpan.FromMilliseconds(ms), token));
    }

    public bool Ready => _channel.HasSession
                         && _channel.Has("pa-wss-v1") && _channel.Has("pa-files-v1");

    public async Task<PaDiagPutResult> PutAsync(string kind, byte[] bytes, CancellationToken ct)
    {
        // The hold is released only when PutAsync returns or throws, so it covers the upload, the
        // drain wait and every close retry.
        using var hold = _channel.Hold();

        // Every failure here returns before any close is sent, so a stream id is only closed once
        // it was received.
        var up = await Call(cb => _channel.UploadDiag(kind, bytes, cb), ct);
        if (up is not PaOutcome.Ok o)
            return Fail(up);
        if (o.Data["streamId"] is not JsonValue sv || !sv.TryGetValue<long>(out var streamId))
            return new(false, null, "bad_response", false, null);

        // Wait until the uploads finish (or the timeout runs out) before closing.
        for (long waited = 0; _channel.Uploads > 0 && waited < DrainTimeoutMs; waited += 100)
            await _delay(100, ct);

        // `pending` is retried with the same stream id, ~5 s in total.
        for (int i = 0; i < ClosePendingTries; i++)
        {
            var closed = await Call(
                cb => _channel.Request("file.close", new JsonObject { ["streamId"] = streamId }, cb), ct);
            if (closed is not PaOutcome.Ok c)
                return Fail(closed);

            if (c.Data["stored"] is JsonValue storedValue && storedValue.TryGetValue<bool>(out var stored) && stored)
                return new(true, c.Data["ref"]?.GetValue<string>(), null, false, null);
            var reason = c.Data["reason"] is JsonValue rv && rv.TryGetValue<string>(out var r) ? r : "incomplete";
            // Any reason other than "pending" ends the upload; it is retryable unless it is in
            // Fatal, and a missing reason counts as "incomplete".
            if (reason != "pending")
                return new(false, null, reason, !Fatal.Contains(reason), null);

            await _delay(500, ct);
        }
        // All 10 tries answered "pending" (about 10 × 500 ms); reported as retryable.
        return new(false, null, "pending", true, null);
    }

    private static PaDiagPutResult Fail(PaOutcome o) => o switch
    {
        PaOutcome.Failed f => new(false, null, f.Code, !Fatal.Contains(f.Code), f.RetryAfterMs),
        PaOutcome.NotSent n => new(false, null, n.Reason,
            n.Reason is not ("too_large" or "bad_request" or "unsupported_op"), null),
        PaOutcome.Unknown u => new(false, null, u.Reason, true, null),
        _ => new(false, null, "unknown", true, null),
    };

    private static async Task<PaOutcome> Call(Action<Action<PaOutcome>> start, CancellationToken ct)
    {
        // Continuations run asynchronously so the channel's callback thread does not resume the
        // rest of the upload inline.
        var tcs = new TaskCompletionSource<PaOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        start(o => tcs.TrySetResult(o));
        // Cancellation faults the awaited task even if the callback fires later; the later
        // TrySetResult is then ignored, so a late reply cannot throw.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task.ConfigureAwait(false);
    }

    public static readonly IReadOnlySet<string> Fatal = new HashSet<string>(StringComparer.Ordinal)
    { "bad_request", "not_authorized", "too_large", "checksum", "not_json",
      "encoding", "kind", "unsupported_op", "id_conflict" };

    public const long DrainTimeoutMs = 30_000;          // then close anyway (which then
    public const int ClosePendingTries = 10;            // reports incomplete), ~5 s of pending
    private IPaPhoneChannel _channel;
    private readonly Func<long, CancellationToken, Task> _delay;
}
