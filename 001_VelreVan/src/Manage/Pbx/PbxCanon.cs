using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

// Снимок конфигурации location (канон rev). Raw — тело в его форме.
public sealed record PbxCanon(string LocationId, long Rev, JsonElement Raw);

// Хранилище канона: становится stale при revision > rev,
// свежеет только принятием канона того же location.
public sealed class PbxCanonStore
{
    private readonly object _gate = new();
    private PbxCanon? _canon;
    /// <summary>
    /// The store starts stale with no canon.
    /// </summary>
    private bool _stale = true;
    private string? _location;

    public event Action? Changed;

    public PbxCanon? Current { get { lock (_gate) return _canon; } }
    public long? Rev { get { lock (_gate) return _canon?.Rev; } }
    /// <summary>
    /// With no canon the store reads as stale, whatever the flag says.
    /// </summary>
    public bool Stale { get { lock (_gate) return _stale || _canon is null; } }

    // смена location сбрасывает канон целиком
    public void Reset(string locationId)
    {
        lock (_gate)
        {
            // The same location with a canon is a no-op and raises no event. The same location
            // without a canon still resets and notifies.
            if (_location == locationId && _canon is not null) return;
            _location = locationId;
            _canon = null;
            _stale = true;
        }
        // Raised after the lock is released, so handlers never run while holding _gate.
        Changed?.Invoke();
    }

    public bool Accept(PbxCanon canon)
    {
        lock (_gate)
        {
            // Before any Reset, the first accepted canon binds the location.
            if (_location is not null && _location != canon.LocationId) return false;
            // СТР. 4-7: rev НЕ убывает
            if (_canon is { } cur && canon.Rev < cur.Rev) return false;
            _location = canon.LocationId;
            _canon = canon;
            _stale = false;
        }
        Changed?.Invoke();
        return true;
    }

    // revision > rev → stale (только метим, сеть не дёргаем)
    public void Observe(long? serverRev)
    {
        bool stale;
        lock (_gate)
        {
            // A null serverRev, a missing canon or an equal rev changes nothing. The event fires
            // only on the fresh-to-stale transition.
            stale = serverRev is { } r && _canon is { } cur && r > cur.Rev && !_stale;
            if (stale) _stale = true;
        }
        if (stale) Changed?.Invoke();
    }

    public void MarkStale()
    {
        lock (_gate)
        {
            // Already stale: no repeated event.
            if (_stale) return;
            _stale = true;
        }
        Changed?.Invoke();
    }
}
