using System.Net.Http;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// Shared cloud circuit for the client: connect 1s / total 2.5s (exposed
/// as ConnectTimeout + TotalTimeout). After two consecutive cloud failures a
/// 30s cooldown starts. After the cooldown, calls run as probes with a capped,
/// jittered backoff (60/120/300 s). Background calls fail fast while the circuit
/// is open, but <see cref="RequestProbe"/> (app-wake / transport-change hook)
/// ends the wait.
/// </summary>
public sealed class PaCloudCircuit
{
    public const int FailuresToOpen = 2;
    public const long OpenMs = 30_000;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(1000);
    public static readonly TimeSpan TotalTimeout = TimeSpan.FromMilliseconds(2500);
    public static readonly long[] ProbeBackoffMs = { 60_000, 120_000, 300_000 };

    private readonly Func<long> _mono;
    private readonly Func<double> _jitter;
    private readonly TimeSpan _total;
    private readonly object _lock = new();
    private int _failures;
    private long _closedUntil;              // mono ms; 0 = closed
    private int _probeStep;
    private bool _probeRequested;
    private int _probing;
    private readonly Dictionary<string, Task> _inFlight = new(StringComparer.Ordinal);

    public event Action? Changed;

    public PaCloudCircuit(
        Func<long>? monoMs = null,
        Func<double>? jitter = null,
        TimeSpan? total = null)
    {
        // TickCount64 is monotonic, so a wall-clock change does not shorten or extend the
        // cooldown.
        _mono = monoMs ?? (() => Environment.TickCount64);
        _jitter = jitter ?? Random.Shared.NextDouble;
        _total = total ?? TotalTimeout;
    }

    public PaCloudState State
    {
        get
        {
            lock (_lock)
            {
                // A running probe reports Degraded, not Down, even though the circuit is still
                // open.
                if (_closedUntil != 0 && _probing == 0) return PaCloudState.Down;
                return _failures > 0 || _probing > 0 ? PaCloudState.Degraded : PaCloudState.Ok;
            }
        }
    }

    public long? NextAttemptAtMono
    {
        get
        {
            lock (_lock)
            {
                return _closedUntil == 0 ? null : _closedUntil;
            }
        }
    }

    /// <summary>Transport-change / app-wake hook: arms one probe so a
    /// background call executes while the circuit is open (otherwise
    /// recovery waits for the capped probe backoff).</summary>
    public void RequestProbe()
    {
        // Outside the open state this clears the flag, so a request made while closed is never
        // carried into a later opening.
        lock (_lock) _probeRequested = _closedUntil != 0;
    }

    public Task<T> RunAsync<T>(
        string key,
        Func<CancellationToken, Task<T>> op,
        bool foreground = false,
        CancellationToken ct = default)
    {
        bool probe;
        Task<T> task;
        lock (_lock)
        {
            // Callers that share a key get the first caller's task, so the same key must always be
            // used with the same T or the cast throws.
            if (_inFlight.TryGetValue(key, out var existing))
                return (Task<T>)existing;
            var now = _mono();
            if (_closedUntil != 0 && now < _closedUntil)
            {
                if (!foreground && !_probeRequested)
                    return Task.FromException<T>(new PhoneApiException(0, "cloud_unavailable", "cloud circuit open"));
            }
            // Any call made after the cooldown has expired still counts as a probe until a success
            // clears _closedUntil, so a failure then reopens with the probe backoff.
            probe = _closedUntil != 0;
            if (probe)
            {
                _probeRequested = false;
                _probing++;
            }
            task = ExecuteAsync(key, op, probe, ct);
            // A task that has already completed is not stored, because its Done call has already
            // run and no later Remove would happen.
            if (!task.IsCompleted) _inFlight[key] = task;
        }
        // The event is raised outside the lock so handlers can read State without deadlocking.
        if (probe) Changed?.Invoke();
        return task;
    }

    private async Task<T> ExecuteAsync<T>(string key, Func<CancellationToken, Task<T>> op, bool probe, CancellationToken ct)
    {
        // Yielding keeps op and Done off the caller's stack, so Done never runs while RunAsync
        // still holds the lock or before the task is stored.
        await Task.Yield();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_total);
        try
        {
            // WaitAsync also bounds an op that ignores its token; the caller's ct is checked
            // separately so a caller cancel is not counted as a cloud failure.
            var value = await op(cts.Token).WaitAsync(_total, ct).ConfigureAwait(false);
            Done(key, probe, failed: false);
            return value;
        }
        catch (Exception e) when (!ct.IsCancellationRequested && IsCloudFailure(e))
        {
            Done(key, probe, failed: true);
            // Normalize so poll/status surfaces and binding callers (which read
            // PhoneApiException fields) handle HttpRequestException/timeout.
            if (e is PhoneApiException pae) throw pae;
            throw new PhoneApiException(0, e is TimeoutException or OperationCanceledException ? "timeout" : "offline", e.Message);
        }
        catch (PhoneApiException)
        {
            // Server answered (401 etc.): the cloud is reachable — a success for
            // breaker purposes even if the token then failed.
            Done(key, probe, failed: false);
            throw;
        }
        catch
        {
            Done(key, probe, failed: null);
            throw;
        }
    }

    // bool? -> null release (cancel) neither adds a failure nor a close.
    private void Done(string key, bool probe, bool? failed)
    {
        lock (_lock)
        {
            _inFlight.Remove(key);
            if (probe) _probing = Math.Max(0, _probing - 1);
            if (failed == false)
            {
                _failures = 0;
                _closedUntil = 0;
                _probeStep = 0;
            }
            else if (failed == true)
            {
                _failures++;
                var now = _mono();
                if (probe)
                {
                    // The step index stops at the last entry, so every probe failure from the
                    // third onward waits about 300 s.
                    var backoff = ProbeBackoffMs[Math.Min(_probeStep, ProbeBackoffMs.Length - 1)];
                    _probeStep++;
                    // The jitter is clamped to 0..1, so the wait is 80% to 120% of the step; a 120
                    // s step gives 96 s to 144 s.
                    _closedUntil = now + (long)(backoff * (0.8 + (0.4 * Math.Clamp(_jitter(), 0, 1))));
                }
                else if (_failures >= FailuresToOpen && _closedUntil == 0)
                {
                    _closedUntil = now + OpenMs;
                    _probeStep = 0;
                }
            }
        }
        // Raised after every completion, including cancels that changed nothing.
        Changed?.Invoke();
    }

    public static bool IsCloudFailure(Exception e) =>
        e switch
        {
            PhoneApiException p => p.Status == 0 || p.Status >= 500 || p.Status is 408 or 429 || p.Code == "not_signed_in",
            TimeoutException or OperationCanceledException or HttpRequestException or IOException => true,
            _ => false,
        };
}
