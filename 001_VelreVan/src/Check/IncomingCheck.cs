using System;
using System.Collections.Generic;
using VelreVan.Api;
using VelreVan.Diag;
using VelreVan.Offline;
using VelreVan.UiModel;
using System.Text.Json;

namespace VelreVan.Check;

/// <summary>The data the join-to-room echo loop measures from the RTP counters. Null where a value
/// was not measured.</summary>
public sealed record EchoLoopRtp(
    double? RxLossPct, double? TxLossPct, double? JitterMs, double? RttMs,
    double? JitterBufferMs, double? ConcealedPct, string Codec, string MediaPath);

/// <summary>The observable state of the incoming-call check line.</summary>
public sealed record IncomingCheckState(
    bool Waiting = false,
    HelpRowResult Result = HelpRowResult.NotDone,
    /// <summary>No incoming call arrived before the wait ran out.</summary>
    bool NotArrived = false,
    /// <summary>The incoming call arrived but the ring plan has no rule for it, so a real call would
    /// not reach the device. Distinct from nothing arriving at all, which is NotArrived.</summary>
    bool NotInRingPlan = false);

/// <summary>
/// The incoming-call check line, one per room. It watches the line's own
/// <see cref="ICheckLine.LastIncomingId"/> for a new call.
/// </summary>
public sealed class IncomingCheck
{
    private ICheckLine _line;

    private System.Func<long> _mono;

    private System.Func<int, System.Threading.Tasks.Task> _delay;

    /// <summary>How long a started check waits for the call before concluding it did not arrive.
    /// Not configurable.</summary>
    public const long WaitMs = 60000;

    public const int PollMs = 250;

    private IncomingCheckState _state;

    /// <summary>Invalidates the wait of an earlier start, and of a cancelled one.</summary>
    private int _gen;

    public IncomingCheckState State { get { return _state; } }

    public event System.Action Changed;

    public IncomingCheck(ICheckLine line, System.Func<long> mono, System.Func<int, System.Threading.Tasks.Task> delay)
    {
        _line = line;
        _mono = mono;
        _delay = delay;
        _state = new IncomingCheckState(false, HelpRowResult.NotDone, false, false);
    }

    /// <summary>The id of the last incoming call the line has seen, or null.</summary>
    public string LastIncomingId()
    {
        return _line.LastIncomingId;
    }

    /// <summary>
    /// Start waiting for an incoming call. The call id passed as <paramref name="before"/> is the one
    /// already seen and is ignored; only a different id counts as the call arriving. Any earlier wait
    /// is invalidated.
    /// </summary>
    public void Started(string before, bool notInRingPlan = false)
    {
        int a;
        // Bumping the generation first makes any wait still looping from an earlier start see a
        // mismatch and leave without touching the state.
        int b = _gen + 1;
        _gen = b;
        a = b;
        Set(new IncomingCheckState(true, HelpRowResult.NotDone, false, notInRingPlan));
        // Not awaited: Started returns at once, and the outcome arrives only through Set and the
        // Changed event.
        WaitAsync(a, before, notInRingPlan);
    }

    private async System.Threading.Tasks.Task WaitAsync(int gen, string before, bool notInRingPlan)
    {
        // The window is measured with the injected clock from the start of this wait, not from the
        // call to Started, so a later restart gets a full WaitMs again.
        long from = _mono();
        while (gen == _gen)
        {
            string a = _line.LastIncomingId;
            // A null id never counts, and neither does the id seen before the start, so only a
            // call that arrives after the start ends the wait.
            if (a != null && a != before)
            {
                // An arrival with notInRingPlan set still ends as NeedsFix, because the call
                // reached the line but a real call would not.
                Set(notInRingPlan
                    ? new IncomingCheckState(false, HelpRowResult.NeedsFix, false, true)
                    : new IncomingCheckState(false, HelpRowResult.Works));
                return;
            }

            // The timeout is checked after the arrival check, so a call seen on the last poll
            // still counts as arrived.
            if (_mono() - from >= WaitMs)
            {
                Set(new IncomingCheckState(false, HelpRowResult.CouldNotVerify, true, notInRingPlan));
                return;
            }

            // The delay is injected so tests can step the poll without real time passing.
            await _delay(PollMs);
        }
    }

    public void Failed()
    {
        // Bumping the generation stops a pending wait from overwriting this failure later.
        _gen++;
        Set(new IncomingCheckState(false, HelpRowResult.CouldNotVerify));
    }

    private void Set(IncomingCheckState s)
    {
        // Records compare by value, so an identical state raises no Changed event.
        if (s == _state)
        {
            return;
        }

        _state = s;
        Changed?.Invoke();
    }

    /// <summary>
    /// The Call Me the check sends.
    ///
    /// A 409 device_offline with retryAfterSec is the server saying Retry-After, and this honours it
    /// up to <see cref="LinecheckRetry.MaxRetries"/> times, for a registration under a minute old and
    /// a wait of at most 15 seconds. Every other error reaches the caller at once.
    ///
    /// The clock reads are injected because a past window is only past by comparison with now, and
    /// the tests pin both.
    /// </summary>
    public static async System.Threading.Tasks.Task<(PhoneLinecheck, System.Exception)> CallMeAsync(
        System.Func<System.Threading.Tasks.Task<PhoneLinecheck>> call, System.Func<long> registeredAtMs, System.Func<long> nowMs,
        System.Func<int, System.Threading.Tasks.Task> delay)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                PhoneLinecheck a = await call();
                return (a, null);
            }
            catch (System.Exception b) when (b is PhoneApiException || b is System.IO.IOException || b is System.Net.Http.HttpRequestException)
            {
                // Both clock reads are taken fresh on every failure, so the registration age grows
                // with each wait and can end the retries before MaxRetries does.
                long? c = LinecheckRetry.DelayMs(b, registeredAtMs(), nowMs(), attempt);
                if (!c.HasValue)
                {
                    return (null, b);
                }

                await delay((int)c.Value);

                attempt++;
            }
        }
    }

    /// <summary>Which copy a Call Me failure is phrased under. Null when the check's own retry and
    /// reason line say it better than a bare message.</summary>
    public static string CallMeErrorKey(System.Exception e)
    {
        // An operation failure already carries its own copy key, which takes precedence over the
        // code mapping.
        if (e is PaOpException supervised)
        {
            return supervised.Result.StringKey;
        }

        if (!(e is PhoneApiException p))
        {
            return null;
        }

        // Known codes map first; otherwise the offline, not-deployed, missing-feature and 403
        // flags are tried in that order, and the first one that matches wins.
        return p.Code switch
        {
            "device_offline" => "IncomingCheckOffline",
            "device_not_found" => "IncomingCheckNotConnected",
            "not_supported" => "IncomingCheckUnavailable",
            "no_extension" => "AppErrNoExtension",
            "self_service_disabled" => "AppErrSelfServiceDisabled",
            _ => p.Offline ? "AppErrOffline" :
                p.NotDeployed ? "AppErrNotDeployed" :
                p.PbxFeatureMissing ? "AppErrPbxNotReady" :
                p.Status == 403 ? "AppErrForbidden" : null,
        };
    }
}

/// <summary>
/// How long to wait before trying a Call Me again, given the error that came back. Null means no
/// retry: surface the refusal.
///
/// Only a 409 device_offline carrying retryAfterSec yields a delay, and only while the registration
/// is fresh.
/// </summary>
public static class LinecheckRetry
{
    public const int MaxRetries = 2;

    /// <summary>Past this registration age a device_offline is a device that really is down, not a
    /// step of a check whose registration has not settled yet.</summary>
    public const long FreshRegistrationMs = 60000;

    /// <summary>The ceiling on the server's Retry-After.</summary>
    public const int MaxWaitSec = 15;

    public static long? DelayMs(System.Exception error, long registeredAtMs, long nowMs, int attempt)
    {
        if (!(error is PhoneApiException p))
        {
            return null;
        }

        // The attempt count starts at zero, so with MaxRetries 2 the call runs at most three times
        // in all.
        if (p.Status != 409 || p.Code != "device_offline" || attempt >= MaxRetries)
        {
            return null;
        }

        // A missing body, a missing retryAfterSec and zero or negative all collapse to no retry,
        // so only a positive server hint ever causes a wait.
        int a = (p.Body != null ? PhoneJson.Int(p.Body.Value, "retryAfterSec") : null).GetValueOrDefault();
        if (a <= 0)
        {
            return null;
        }

        // An unknown registration time (zero or less) or a clock that reads earlier than the
        // registration gives no retry, as does an age of a full minute or more. Example:
        // registered at 100000, now 130000, age 30000 is fresh.
        if (registeredAtMs <= 0 || nowMs - registeredAtMs < 0 || nowMs - registeredAtMs >= FreshRegistrationMs)
        {
            return null;
        }

        // The server's hint is capped before scaling, so retryAfterSec 40 waits 15000 ms and 5
        // waits 5000 ms.
        return System.Math.Min(a, MaxWaitSec) * 1000;
    }
}

/// <summary>
/// One help/test check's verdict. Status drives the row's icon; Texts, Hint and Metrics are optional
/// extras a check may attach.
/// </summary>
public sealed record CheckResult(
    PhoneCheckStep Step,
    CheckStatus Status,
    string Detail,
    IReadOnlyList<string> Problems)
{
    public IReadOnlyList<CheckText> Texts { get; init; } = Array.Empty<CheckText>();

    public string Separator { get; init; } = " · ";

    public CheckText Hint { get; init; }

    /// <summary>
    /// Each row gets its own empty dictionary by default, so there is never a null Metrics to guard
    /// against.
    /// </summary>
    public IReadOnlyDictionary<string, double> Metrics { get; init; } = new Dictionary<string, double>();

    /// <summary>A row titled by its kind rather than its step carries that label key here. Null for
    /// every other row, whose title follows the step.</summary>
    public string TitleKey { get; init; }

    public static CheckResult Ok(PhoneCheckStep s, string detail) => new(s, CheckStatus.Ok, detail, Array.Empty<string>());
    public static CheckResult Skipped(PhoneCheckStep s, string why) => new(s, CheckStatus.Skipped, why, Array.Empty<string>());

    /// <summary>
    /// The label key for this row: <see cref="TitleKey"/> when set, otherwise the step's own.
    /// </summary>
    public string LabelKey => TitleKey ?? PhoneCheckSteps.LabelKey(Step);
}
