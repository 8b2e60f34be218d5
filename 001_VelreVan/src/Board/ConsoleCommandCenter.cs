/*
 * Runs operator console commands against the board. PerformAsync checks each command against the
 * view last passed to Observe, asks the command book to begin it, awaits the injected send
 * delegate and then hands the outcome or error back to the book, raising Changed whenever the book
 * reports a change. Tick lets the book prune its entries by the injected clock. The static Send
 * fits the delegate's shape: it routes own pause, DND and ready commands through an offline ops
 * engine when one is given, and sends everything else through PhoneApi calls.
 */
using VelreVan.Api;

namespace VelreVan.Board;

public sealed class ConsoleCommandCenter
{
    private Func<ConsoleCommand, ConsolePlace, Task<ConsoleCommandOutcome>> _send;

    /// <summary>
    /// Millisecond clock used for every book call; it defaults to Unix epoch milliseconds and can
    /// be injected to control the times the book sees.
    /// </summary>
    private readonly Func<long> _clock;

    private readonly ConsoleCommandBook _book;

    private BoardView _view;

    public ConsoleCommandCenter(
        Func<ConsoleCommand, ConsolePlace, Task<ConsoleCommandOutcome>> send,
        Func<long>? clock = null)
    {
        _send = send;
        _clock = clock ?? DefaultClock;
        _book = new ConsoleCommandBook();
        // Starting view used until the first Observe, so PerformAsync checks commands against it
        // until then.
        _view = new BoardView(null, 0, BoardStatus.Idle, null, null, null, null, true, null, null, null, false, null, false);
    }

    public event Action? Changed;

    public event Action? Revoked;

    public IReadOnlyDictionary<string, ConsoleCommandStatus> Statuses => _book.Statuses;

    public void Observe(BoardView v)
    {
        _view = v;
        // Changed fires only when the book reports that the new view altered something.
        if (_book.Observe(v, _clock())) Changed?.Invoke();
    }

    public void Tick()
    {
        if (_book.Prune(_clock())) Changed?.Invoke();
    }

    public async Task<bool> PerformAsync(ConsoleCommand cmd, ConsolePlace place)
    {
        // Rejects without touching the book when actions are disabled, when the place names a
        // different location than the view, or when the rights forbid the command.
        if (!_view.ActionsEnabled
            || _view.LocationId != place.LocationId
            || !Allowed(cmd, _view.Rights))
            return false;
        // A non-null epoch from Begin means the command was started; a null means nothing started
        // and false is returned.
        if (_book.Begin(cmd, _clock()) is { } begun)
        {
            // Raised before the send is awaited, so listeners see the started state while the
            // command runs.
            Changed?.Invoke();
            return await RunAsync(cmd, place, begun);
        }
        return false;
    }

    private async Task<bool> RunAsync(ConsoleCommand cmd, ConsolePlace place, long epoch)
    {
        ConsoleCommandOutcome? outcome = null;
        Exception? error = null;
        try
        {
            outcome = await _send(cmd, place);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            error = ConsoleCommandError.Of(e);
        }
        // Uses the view current at finish time, which Observe may have replaced during the await.
        var finished = _book.Finish(cmd, epoch, outcome, error, _view.Snapshot, _clock());
        if (finished)
        {
            Changed?.Invoke();
            // Revoked follows Changed only when the book accepted the finish and the error is
            // marked as revoked.
            if (error is ConsoleCommandError { Revoked: true })
                Revoked?.Invoke();
        }
        return finished;
    }

    private static long DefaultClock()
        => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Coach needs the Coach right and Reserve needs Write; any other command passes if it is the
    /// operator's own or Write is held.
    /// </summary>
    public static bool Allowed(ConsoleCommand cmd, BoardRights rights) => cmd switch
    {
        ConsoleCommand.Coach => rights.Coach,
        ConsoleCommand.Reserve => rights.Write,
        _ => cmd.Own || rights.Write,
    };

    public static async Task<ConsoleCommandOutcome> Send(
        PhoneApi api,
        ConsoleCommand cmd,
        ConsolePlace place,
        CancellationToken ct = default,
        Offline.PaOpsEngine? ops = null)
    {
        var ownerId = place.OwnerId;
        var locationId = place.LocationId;
        // Only own Pause, Dnd and Ready commands take the ops path; errors in the ops outcome are
        // rethrown as exceptions.
        if (ops is not null && cmd.Own && OwnViaOps(cmd) is { } op)
        {
            var outcome = await ops.RunAsync(op, ct);
            if (Offline.PaOpException.Of(outcome) is { } err) throw err;
            var cloud = outcome.Cloud?.Body;
            // Counted as emulated when applied and either taken via the Pbx path or confirmed by a
            // cloud Pa result.
            var emulated = outcome.Phase == Offline.PaOpPhase.Applied
                && (outcome.Path == Offline.PaOpPath.Pbx || outcome.Cloud?.Pa is not null);
            switch (cmd)
            {
                case ConsoleCommand.Pause p:
                {
                    // Prefers the cloud's selfPause; otherwise it builds one with the requested
                    // state, marked Pending unless emulated.
                    var sp = (cloud?.Obj("selfPause") is { } spj ? Api.PhoneJson.SelfPause(spj) : null)
                          ?? new PhoneSelfPause(p.On, null, null, 0, Pending: !emulated, Supported: true);
                    return new ConsoleCommandOutcome(
                        emulated || cloud?.Obj("selfPause") is { } x && !Api.PhoneJson.SelfPause(x).Pending,
                        null, sp, null);
                }
                case ConsoleCommand.Dnd d:
                {
                    var dc = (cloud?.Obj("dndControl") is { } dcj ? Api.PhoneJson.DndControl(dcj) : null)
                          ?? new PhoneDndControl(d.On, null, null, Pending: !emulated, Supported: true);
                    return new ConsoleCommandOutcome(
                        emulated || cloud?.Obj("dndControl") is { } x && !Api.PhoneJson.DndControl(x).Pending, null, null, dc);
                }
                // An own Ready through ops always reports false.
                default: // Ready
                    return new ConsoleCommandOutcome(false, null, null, null);
            }
        }
        switch (cmd)
        {
            case ConsoleCommand.Pause p:
            {
                var self = p.Own
                    ? await api.SetMyPauseAsync(ownerId, locationId, p.On, p.Reason, ct)
                    : (await api.BoardPresenceAsync(ownerId, locationId, p.Ext, pause: p.On, pauseReason: p.Reason, ct: ct)).SelfPause;
                // Success needs a confirmed, non-pending state equal to the request, and the pause
                // state is returned only for own commands.
                return new ConsoleCommandOutcome(self is not null && !self.Pending && self.Paused == p.On,
                    SelfPause: p.Own ? self : null);
            }
            case ConsoleCommand.Dnd d:
            {
                var dnd = d.Own
                    ? await api.SetMyDndAsync(ownerId, locationId, d.On, ct)
                    : (await api.BoardPresenceAsync(ownerId, locationId, d.Ext, dnd: d.On, ct: ct)).DndControl;
                return new ConsoleCommandOutcome(dnd is not null && !dnd.Pending && dnd.On == d.On,
                    DndControl: d.Own ? dnd : null);
            }
            case ConsoleCommand.Ready r when r.Own:
                await api.BoardOwnWrapupReadyAsync(ownerId, locationId, r.CallId, ct);
                // Ready and Coach always report false; only Reserve reports true, carrying the
                // reservation result.
                return new ConsoleCommandOutcome(false);
            case ConsoleCommand.Ready r:
                await api.BoardPresenceAsync(ownerId, locationId, r.Ext, ct: ct, readyCallId: r.CallId);
                return new ConsoleCommandOutcome(false);
            case ConsoleCommand.Reserve rev:
                return new ConsoleCommandOutcome(true,
                    await api.BoardReserveAsync(ownerId, locationId, rev.Group, ct));
            case ConsoleCommand.Coach c:
                await api.BoardCommandAsync(ownerId, locationId, c.Attach ? "coach.attach" : "coach.detach", c.CallId, ct: ct);
                return new ConsoleCommandOutcome(false);
            default:
                // Any other command type throws not_supported.
                throw new ConsoleCommandError("not_supported");
        }
    }

    /// <summary>
    /// A null here sends the command down the PhoneApi path even when an ops engine is given.
    /// </summary>
    private static Offline.PaOpRequest? OwnViaOps(ConsoleCommand cmd) => cmd switch
    {
        ConsoleCommand.Pause p => Offline.PaOpRequest.Pause(p.On, p.Reason),
        ConsoleCommand.Dnd d => Offline.PaOpRequest.Dnd(d.On, null),
        ConsoleCommand.Ready r => Offline.PaOpRequest.Ready(r.CallId),
        _ => null,
    };
}
