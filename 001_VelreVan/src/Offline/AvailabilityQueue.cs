/*
 * Keeps the owner's pending availability intents in an immutable list that is swapped under a
 * lock, and every change goes through Update, which raises Changed only when the contents actually
 * differ. FlushAsync walks a snapshot at one clock reading. It sends the fresh intents and marks
 * the stale ones as needing confirmation, and ConfirmAsync sends one that the owner approved.
 * SendAsync runs one apply at a time. It removes the intent after success or after a non-offline
 * failure and raises Applied or Failed, and an offline error leaves the intent queued.
 */
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// Availability toggles made while offline, played back in order once the network is back.
/// </summary>
public sealed class AvailabilityQueue(
        Func<AvailabilityIntent, Task> apply,
        Func<long>? now = null) {
    public const int RetryMs = 15_000;

    /// <summary>
    /// Unix milliseconds, the same scale as intent At, because Decide subtracts one from the other.
    /// </summary>
    private readonly Func<long> _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    /// <summary>
    /// Allows at most one apply in flight, whether it comes from FlushAsync or ConfirmAsync.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly Lock _lock = new();
    private IReadOnlyList<AvailabilityIntent> _items = [];

    public IReadOnlyList<AvailabilityIntent> Items { get { lock (_lock) return _items; } }

    public event Action? Changed;
    public event Action<AvailabilityIntent>? Applied;
    public event Action<AvailabilityIntent, PhoneApiException>? Failed;

    public void Put(AvailabilityIntent intent, bool? fact)
            => Update(l => AvailabilityIntents.Put(l, intent, fact));

    /// <summary>
    /// Removes by record equality over every field, including NeedsConfirm, so a copy taken before
    /// FlushAsync marked it no longer matches.
    /// </summary>
    public void Cancel(AvailabilityIntent intent) => Update(l => [.. l.Where(i => i != intent)]);

    public Task ConfirmAsync(AvailabilityIntent intent) => SendAsync(intent);

    /// <summary>The state was changed some other way; the pending intent for it is dropped.</summary>
    public void NoteChangedElsewhere(AvailabilityKind kind, string locationId)
            => Update(l => [.. l.Where(i => i.Kind != kind || i.LocationId != locationId)]);

    public AvailabilityIntent? Of(AvailabilityKind kind, string locationId) {
        lock (_lock) return _items.FirstOrDefault(i => i.Kind == kind && i.LocationId == locationId);
    }

    public void Clear() => Update(_ => []);

    public async Task FlushAsync() {
        var t = _now();
        // Iterates a snapshot, so intents added during the flush wait for the next one.
        foreach (var i in Items) {
            // With At 100_000 and t 230_000 the age is 130_000, which is over FreshMs, so the
            // result is Ask; an At later than t also gives Ask.
            if (AvailabilityIntents.Decide(i, t) == AvailabilityIntents.Decision.Send)
                await SendAsync(i).ConfigureAwait(false);
            else if (!i.NeedsConfirm)
                Update(l => [.. l.Select(x => x == i ? x with { NeedsConfirm = true } : x)]);
        }
    }

    private async Task SendAsync(AvailabilityIntent i) {
        await _send.WaitAsync().ConfigureAwait(false);
        try {
            // The intent may have been cancelled or replaced while we waited on the lock.
            if (!Items.Any(x => x.Kind == i.Kind && x.LocationId == i.LocationId && x.At == i.At)) return;
            PhoneApiException? err = null;
            try { await apply(i).ConfigureAwait(false); }
            catch (PhoneApiException e) when (e.Offline) { return; } // still queued; the next flush tries again
            catch (PhoneApiException e) { err = e; }
            // Matches on kind, location and At rather than on equality, so an intent whose
            // NeedsConfirm flag has changed is still removed.
            Update(l => [.. l.Where(x => x.Kind != i.Kind || x.LocationId != i.LocationId || x.At != i.At)]);
            if (err is null) Applied?.Invoke(i);
            else Failed?.Invoke(i, err);
        } finally {
            _send.Release();
        }
    }

    private void Update(Func<IReadOnlyList<AvailabilityIntent>, IReadOnlyList<AvailabilityIntent>> f) {
        bool ch;
        lock (_lock) {
            var next = f(_items);
            // No-op filters leave the sequence equal, so they raise no Changed.
            ch = !next.SequenceEqual(_items);
            _items = next;
        }
        // Raised outside the lock, so handlers run without holding it.
        if (ch) Changed?.Invoke();
    }
}
