/*
 * Mirrors the app's call state into the Windows CallControl device so headset buttons act on it,
 * and turns button presses back into HeadsetSignal events. TryCreate returns null when there is no
 * default device or the lookup throws. Apply compares the previous and next states. A newly
 * ringing id gets an incoming-call token, and a newly active id is marked active. Tokens whose id
 * is not an active call in the list are ended. Dispose ends whatever tokens remain.
 */
using VelreVan.Calls;
using Windows.Media.Devices;

namespace VelreVan.Platform.Headset;

/// <summary>
/// Звонок в системе Windows, чтобы кнопки стандартной гарнитуры (в том числе Bluetooth-профилей
/// гарнитур и автомобильных систем) нажимались на него.
/// </summary>
internal sealed class CallControlBridge : IDisposable
{
    private readonly CallControl _cc;
    private readonly Action<string> _log;

    /// <summary>id звонка → токен устройства.</summary>
    private readonly Dictionary<string, ulong> _tokens = new(StringComparer.Ordinal);

    public event Action<HeadsetSignal>? Signal;

    private CallControlBridge(CallControl cc, Action<string> log)
    {
        _cc = cc;
        _log = log;
        // The event arguments are ignored, and Signal is raised straight from the CallControl
        // handler without switching threads.
        _cc.AnswerRequested += _ => Signal?.Invoke(HeadsetSignal.Answer);
        _cc.HangUpRequested += _ => Signal?.Invoke(HeadsetSignal.HangUp);
    }

    /// <summary>Устройства управления может не быть: тогда возвращает <c>null</c>.</summary>
    public static CallControlBridge? TryCreate(Action<string> log)
    {
        try
        {
            if (CallControl.GetDefault() is not { } cc)
            {
                log("Bluetooth CallControl: устройства управления звонком нет");
                return null;
            }
            log("Bluetooth CallControl: устройство есть" + (cc.HasRinger ? ", со звонком" : ""));
            return new CallControlBridge(cc, log);
        }
        catch (Exception ex)
        {
            log("Bluetooth CallControl недоступен: " + ex.GetType().Name);
            return null;
        }
    }

    public void Apply(HeadsetCallState prev, HeadsetCallState next, IReadOnlyList<PhoneCallView> calls)
    {
        try
        {
            // The ring is indicated only when the ringing id changed and has no token yet, so
            // repeated Apply calls with the same state don't ring twice. The caller text falls
            // back from name to number to an empty string.
            if (next.RingingId is { } r && r != prev.RingingId && !_tokens.ContainsKey(r))
            {
                var call = calls.FirstOrDefault(x => x.Id == r);
                _tokens[r] = _cc.IndicateNewIncomingCall(true, call?.Name ?? call?.Number ?? "");
            }

            if (next.ActiveId is { } a && a != prev.ActiveId)
            {
                // A call that becomes active without ringing first, such as an outgoing one, gets
                // an outgoing token here. An answered incoming call reuses its ringing token.
                if (!_tokens.TryGetValue(a, out var token))
                    _tokens[a] = token = _cc.IndicateNewOutgoingCall();
                _cc.IndicateActiveCall(token);
            }

            // The keys are snapshotted with ToList because removing entries while enumerating the
            // dictionary would throw.
            foreach (var id in _tokens.Keys.Where(id => !calls.Any(c => c.Id == id && c.IsActive)).ToList())
            {
                _cc.EndCall(_tokens[id]);
                _tokens.Remove(id);
            }
        }
        catch (Exception ex)
        {
            // Steps completed before the exception stay applied, so some calls may be indicated
            // while others are not.
            _log("Bluetooth CallControl: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    public void Dispose()
    {
        foreach (var token in _tokens.Values)
        {
            // Each token is ended separately so one failing EndCall doesn't stop the rest.
            try { _cc.EndCall(token); } catch (Exception) { }
        }
        _tokens.Clear();
    }
}
