using System.Text.Json.Nodes;

namespace VelreVan.Offline;

/// <summary>The identities of a registration: owner, location, device and connection.</summary>
public sealed record PaBinding(
    string OwnerId,
    string LocationId,
    string DeviceId,
    string ConnectionId);

public sealed class FilePaProfileStore : IPaProfileStore
{
    string? path;
    public FilePaProfileStore( string path ) => this.path = path;

    public string? Load()
    {
        // An unreadable file is treated like a missing one, giving an empty profile on load.
        try { return File.Exists( path ) ? File.ReadAllText( path ) : null; }
        catch ( Exception x ) when ( x is IOException or UnauthorizedAccessException ) { return null; } // absent
    }

    public void Save( string json )
    {
        // A scratch file in the same directory, then an atomic move: no reader ever sees a
        // half-written profile.
        try
        {
            Directory.CreateDirectory( Path.GetDirectoryName( path )! );
            var scratch = path + ".tmp";
            File.WriteAllText( scratch, json );
            File.Move( scratch, path, overwrite: true );
        }
        catch ( Exception x ) when ( x is IOException or UnauthorizedAccessException ) { }
    }

    public void Delete()
    {
        try { File.Delete( path ); }
        catch ( Exception x ) when ( x is IOException or UnauthorizedAccessException ) { }
    }
}

public sealed class MemoryPaProfileStore : IPaProfileStore
{
    public string? Json { get; set; }
    public string? Load() => Json;
    public void Save( string json ) => Json = json;
    public void Delete() => Json = null;
}

/// <summary>
/// The device's live truth: thread-safe, every mutation observable through
/// <see cref="Changed"/>, and every mutation and read stamps the GREATEST time the device
/// has ever believed, so a clock moved backwards refuses to extend validity.
/// </summary>
public sealed class PaLocalProfile
{
    /// <summary>Persist at least every 60 s of forward movement.</summary>
    public const long GreatestSaveStepMs = 60_000;

    readonly IPaProfileStore _store;
    readonly Func<long> _wall;     // wall-clock ms
    readonly Func<long> _mono;     // monotonic ms

    readonly object _lock = new();
    PaClientProfile _p = PaClientProfile.Gone(0);
    PaBinding? _binding;
    bool _revoked;   // the server confirmed the revocation

    long _greatestMono;   // to derive the wall from the monotonic clock
    long _savedGreatest;  // what was last persisted

    public PaLocalProfile(IPaProfileStore store, Func<long>? wallMs = null, Func<long>? monoMs = null)
    {
        _store = store;
        _wall = wallMs ?? ( () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() );
        _mono = monoMs ?? ( () => Environment.TickCount64 );
        Read();
    }

    /// <summary>Fired synchronously from the mutating call, after the lock is released.</summary>
    public event Action? Changed;

    /// <summary>Whether a revocation of this device was confirmed.</summary>
    public bool Revoked { get { lock ( _lock ) return _revoked; } }

    public PaClientProfile Snapshot { get { lock ( _lock ) return _p; } }
    public PaBinding? Binding { get { lock ( _lock ) return _binding; } }

    /// <summary>Authenticated registration (or any authenticated catch-up, which carries
    /// the binding): sets the binding, clears the revoked state and starts a fresh
    /// profile.</summary>
    public void Bind( PaBinding binding )
    {
        lock ( _lock )
        {
            // A repeated bind with an equal record keeps the current profile and its status OK and
            // lease.
            if ( binding == _binding ) return;
            _binding = binding; _revoked = false;
            // Greatest time carries over into the new profile so rebinding cannot reset clock
            // protection.
            _p = binding is null ? PaClientProfile.Gone( _p.GreatestTimeMs )
                                 : PaClientProfile.Fresh with { GreatestTimeMs = _p.GreatestTimeMs };
            WriteLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Any status OK for the CURRENT binding.</summary>
    public void StatusOk( PaBinding binding, DateTimeOffset? serverAt )
    {
        lock ( _lock )
        {
            if ( binding != _binding ) return;
            // A status OK for the bound device revives a profile that was emptied or revoked,
            // starting it fresh before the server time is applied.
            if ( !_p.Present || _revoked )   // the profile may have been cleared after registration
            {
                _revoked = false;
                _p = PaClientProfile.Fresh with { GreatestTimeMs = _p.GreatestTimeMs };
            }
            // Without a server time the call still refreshes the profile and saves it, but grants
            // no new validity.
            if ( serverAt is { } t )
                _p = PaClientGrants.Apply( _p, new PaClientEvent.StatusOk( t.ToUnixTimeMilliseconds() ) );
            ObserveLocked();
            WriteLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>The server's own lease in a catch-up: missing privileged and data values
    /// are stored as zero.</summary>
    public void PaLease( PaBinding binding, long? privilegedUntil, long? dataUntil, long? phoneUntil, DateTimeOffset serverAt )
    {
        lock ( _lock )
        {
            // Leases for an unbound or absent profile are dropped, so a catch-up alone cannot
            // grant rights.
            if ( binding != _binding || !_p.Present ) return;   // a catch-up without the registration it refers to is not news
            // Missing privileged or data deadlines become zero, which is already past, so those
            // scopes are denied, while a missing phone deadline stays null and so stays live.
            _p = PaClientGrants.Apply( _p, new PaClientEvent.PaLease(
                new PaDeadlines( privilegedUntil ?? 0, dataUntil ?? 0, phoneUntil ),
                serverAt.ToUnixTimeMilliseconds() ) );
            ObserveLocked();
            WriteLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Explicit logout succeeded (or an uninstall was reported): the GENERIC
    /// EMPTY profile, never a losing write of the old tuple.</summary>
    public void RevokeConfirmed( PaBinding binding )
    {
        lock ( _lock )
        {
            if ( binding != _binding ) return;
            _p = PaClientGrants.Apply( _p, new PaClientEvent.RevokeConfirmed() );
            // Set after Apply, which clears the profile but keeps the binding, so a later status
            // OK for the same binding can clear it again.
            _revoked = true;
            WriteLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Deactivation: drops the binding and the profile.</summary>
    public void Clear()
    {
        lock ( _lock )
        {
            _binding = null; _revoked = false;
            _p = PaClientGrants.Apply( _p, new PaClientEvent.Logout() );
            WriteLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>Serialized with every mutation, under the same lock, so no stale observer
    /// can publish over a fresher one.</summary>
    public long NowMs()
    {
        lock ( _lock )
        {
            ObserveLocked();
            // Returns the stored greatest rather than the wall clock, so callers see the same time
            // the grants use.
            return _p.GreatestTimeMs;   // the clock's greatest: no second clock read
        }
    }

    /// <summary>The grant presenters ask: observation and GREATEST atomic with the answer,
    /// and greatest-time is the only expiry limit.</summary>
    public PaClientGrant Grant()
    {
        lock ( _lock )
        {
            ObserveLocked();
            // Passing the greatest time as now makes it the only time the expiry check sees.
            return PaClientGrants.Grant( _p, _p.GreatestTimeMs );
        }
    }

    public bool Allows( PaScope scope ) => Grant().Allows( scope );

    /// <summary>
    /// Derived time, for example greatest 10_000 and monotonic advanced by 500 gives 10_500 even if
    /// the wall clock reads 9_000; on the first call the monotonic base is zero, so only the wall
    /// clock counts.
    /// </summary>
    void ObserveLocked()
    {
        // Wall = max(observed, greatest + max(0, monotonicDelta)): backward motion adds
        // nothing.
        var mono = _mono();
        var derive = _greatestMono == 0 ? 0 : _p.GreatestTimeMs + Math.Max( 0, mono - _greatestMono );
        var now = Math.Max( _wall(), derive );
        // Greatest time only moves forward here; a lower reading leaves the profile untouched.
        if ( now > _p.GreatestTimeMs )
            _p = PaClientGrants.Apply( _p, new PaClientEvent.Clock( now ) );
        _greatestMono = mono;
        // Bounds persistence to roughly one write per minute of forward time while still keeping
        // the saved greatest close, so a restart loses at most about 60 s of clock protection.
        if ( _p.GreatestTimeMs - _savedGreatest >= GreatestSaveStepMs ) WriteLocked();
    }

    void Read()
    {
        var raw = _store.Load();
        if ( raw is null ) return;
        try
        {
            // Anything other than a version 1 object leaves the empty initial state in place.
            if ( JsonNode.Parse( raw ) is not JsonObject o || (int?) o["v"] != 1 ) return;
            var greatest = (long?) o["greatest"] ?? 0;
            _savedGreatest = greatest;
            _binding = o["binding"] is JsonObject b
                && (string?) b["owner"] is { } own && (string?) b["location"] is { } loc
                && (string?) b["device"] is { } dev && (string?) b["connection"] is { } conn
                    ? new PaBinding( own, loc, dev, conn ) : null;
            _revoked = (bool?) o["revoked"] ?? false;   // records without it decode as false
            var dl = o["paValidUntil"] is JsonObject x
                ? new PaDeadlines( (long?) x["privileged"] ?? 0, (long?) x["data"] ?? 0, (long?) x ["phone"] )
                : null;
            // A profile is present only with a complete binding; a record with a partial binding
            // loads as absent.
            _p = new PaClientProfile( _binding is not null && ( (bool?) o["present"] ?? false ),
                (long?) o["lastStatusOkAt"], (bool?) o["paLeaseSeen"] ?? false, dl, greatest );
        }
        catch ( Exception x ) when ( x is System.Text.Json.JsonException or InvalidOperationException or FormatException ) { /* wrong data */ }
    }

    void WriteLocked()
    {
        var o = new JsonObject
        {
            ["v"] = 1, ["present"] = _p.Present,
            ["revoked"] = _revoked,
            ["lastStatusOkAt"] = _p.LastStatusOkAtMs, ["paLeaseSeen"] = _p.PaLeaseSeen,
            ["greatest"] = _p.GreatestTimeMs,
        };
        if ( _p.PaValidUntil is { } d ) o["paValidUntil"] = new JsonObject
        {
            ["privileged"] = d.Privileged, ["data"] = d.Data, ["phone"] = d.Phone,
        };
        if ( _binding is { } b ) o["binding"] = new JsonObject
        {
            ["owner"] = b.OwnerId, ["location"] = b.LocationId,
            ["device"] = b.DeviceId, ["connection"] = b.ConnectionId,
        };
        _store.Save( o.ToJsonString() );
        // Updated even when the store swallowed a write error, so a failed save is not retried
        // until another minute of movement or the next mutation.
        _savedGreatest = _p.GreatestTimeMs;
    }
}
