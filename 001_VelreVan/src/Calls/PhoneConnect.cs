using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Calls;

/// <summary>
/// The one-click callback on this device: PA's connect lines and the one
/// connect in flight, polled through <see cref="ConnectFlow"/> until it settles.
/// </summary>
/// <param name="owner">The owner the lines and commands belong to; null while there is none.</param>
/// <param name="key">Who the loaded lines were read for; lines read for another key are not offered.</param>
public sealed class PhoneConnect(IConnectBackend backend, Func<string?> owner, Func<string?> key)
{
    private PhoneClickLines _lines = PhoneClickLines.None;
    private string? _linesKey;
    private CancellationTokenSource? _poll;

    /// <summary>The lines or the active connect changed.</summary>
    public event Action? Changed;

    /// <summary>The server took a connect through the operator's own phone; the phone as entered.</summary>
    public event Action<string>? ManualAccepted;

    /// <summary>The connect the panel shows, or null when none is open.</summary>
    public ConnectSession? Active { get; private set; }

    /// <summary>Reads PA's connect lines again. A failed read keeps the lines already known.</summary>
    public async Task RefreshAsync()
    {
        var k = key();
        if (owner() is not { } o)
        {
            _lines = PhoneClickLines.None;
            _linesKey = k;
            Changed?.Invoke();
            return;
        }
        try
        {
            _lines = await backend.LinesAsync(o, CancellationToken.None);
            _linesKey = k;
        }
        catch (PhoneApiException e) when (e.Status is 403 or 404)
        {
            _lines = PhoneClickLines.None;
            _linesKey = k;
        }
        catch (Exception e) when (e is PhoneApiException or PaOpException) { }
        Changed?.Invoke();
    }

    /// <summary>The connect line of a location (<see cref="PhoneClickLines.ForLocation"/>).</summary>
    public PhoneClickLine? LineFor(string? locationId) =>
        _linesKey == key() ? _lines.ForLocation(locationId) : null;

    /// <summary>Starts a connect from one of the line's own numbers; false while another one is still going.</summary>
    public bool Start(PhoneClickLine line, PhoneMyNumber own, string number, string? via)
    {
        if (Active is { Step.Terminal: false } || owner() is not { } o)
            return false;
        var session = new ConnectSession(number, own.Last4, line.LocationId);
        _ = RunAsync(session, ct => backend.ConnectAsync(o, line.LocationId, number, own.ConnectionId, via ?? "", ct), o, null);
        return true;
    }

    /// <summary>Starts a connect through the operator's own phone; false while another one is still going.</summary>
    public bool StartManual(PhoneClickLine line, string myPhone, string number, string? via)
    {
        if (Active is { Step.Terminal: false } || owner() is not { } o)
            return false;
        var session = new ConnectSession(number, ManualPhone.Last4(myPhone), line.LocationId, Manual: true);
        _ = RunAsync(session, ct => backend.ConnectManualAsync(o, line.LocationId, number, myPhone, via ?? "", ct), o, myPhone);
        return true;
    }

    /// <summary>Asks PA to put the desk phone down; a refusal is shown as the session's notice.</summary>
    public async Task CancelAsync()
    {
        if (Active is not { CanCancel: true } s || owner() is not { } o)
            return;
        Set(s with { Cancelling = true, NoticeCode = null });
        try
        {
            var r = await backend.CancelAsync(o, s.LocationId, s.CommandId!, CancellationToken.None);
            if (Active is not { } now || now.CommandId != s.CommandId)
                return;
            if (r.Reason is { } refused && r.Stage != "cancelled")
                Set(now with { Cancelling = false, NoticeCode = refused });
            else if (!r.Pending)
                Settle(now, new ConnectProgress(ConnectPhase.Failed, ConnectFlow.ReasonCancelled));
            // A pending cancel keeps the button settling; the poll reads how it ends.
        }
        catch (Exception e) when (e is PhoneApiException or PaOpException)
        {
            if (Active is { } now && now.CommandId == s.CommandId)
                Set(now with { Cancelling = false, NoticeCode = ConnectFlow.FailureCode(e) });
        }
    }

    /// <summary>Closes the panel's session and stops polling it.</summary>
    public void Dismiss()
    {
        _poll?.Cancel();
        _poll = null;
        if (Active is null)
            return;
        Active = null;
        Changed?.Invoke();
    }

    private async Task RunAsync(ConnectSession session, Func<CancellationToken, Task<PhoneClickStarted>> start,
        string ownerId, string? manualPhone)
    {
        _poll?.Cancel();
        var cts = new CancellationTokenSource(ConnectFlow.MaxPoll);
        _poll = cts;
        Set(session);
        PhoneClickStarted started;
        try { started = await start(cts.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is PhoneApiException or PaOpException)
        {
            if (_poll == cts && Active is { } now)
                Settle(now, new ConnectProgress(ConnectPhase.Failed, ConnectFlow.FailureCode(e)));
            return;
        }
        if (_poll != cts || Active is not { } current)
            return;
        if (manualPhone is not null)
            ManualAccepted?.Invoke(manualPhone);
        var location = started.LocationId.Length > 0 ? started.LocationId : current.LocationId;
        Set(current with
        {
            CommandId = started.CommandId,
            LocationId = location,
            Fast = started.Fast,
            Last4 = started.MyNumberLast4 ?? current.Last4,
        });
        var notFound = 0;
        while (true)
        {
            try { await Task.Delay(ConnectFlow.Poll, cts.Token); }
            catch (OperationCanceledException) { break; }
            PhoneClickStatus status;
            try
            {
                status = await backend.StatusAsync(ownerId, location, started.CommandId, cts.Token);
                notFound = 0;
            }
            catch (OperationCanceledException) { break; }
            catch (PhoneApiException e) when (e.Status == 404)
            {
                if (++notFound < ConnectFlow.MaxNotFound)
                    continue;
                if (_poll == cts && Active is { } lost)
                    Settle(lost, new ConnectProgress(ConnectPhase.Failed, "not_found"));
                return;
            }
            catch (Exception e) when (e is PhoneApiException or PaOpException)
            {
                continue;
            }
            if (_poll != cts || Active is not { } shown)
                return;
            var next = ConnectFlow.Advance(shown.Step, ConnectFlow.ProgressOf(status));
            Set(shown with { Progress = next, Cancelling = shown.Cancelling && !next.Terminal });
            if (next.Terminal)
            {
                StopPoll(cts);
                return;
            }
        }
        // Still this session's poll: it ran out without an answer, and the panel says so rather
        // than spinning (a dismissal or a newer connect has replaced the poll).
        if (_poll == cts && Active is { Step.Terminal: false } stale)
            Settle(stale, new ConnectProgress(ConnectPhase.Failed, ConnectFlow.ReasonNoAnswerFromPbx));
    }

    private void Settle(ConnectSession s, ConnectProgress last)
    {
        if (_poll is { } p)
            StopPoll(p);
        Set(s with { Progress = ConnectFlow.Advance(s.Step, last), Cancelling = false });
    }

    private void StopPoll(CancellationTokenSource cts)
    {
        if (_poll == cts)
            _poll = null;
        cts.Cancel();
    }

    private void Set(ConnectSession s)
    {
        Active = s;
        Changed?.Invoke();
    }
}
