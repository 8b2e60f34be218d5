/*
 * Connects three headset inputs to call actions: HID devices, the Bluetooth CallControl bridge and
 * the Play/Pause media hotkey. Start hooks the window, creates the bridge, runs the first device
 * scan and subscribes to engine changes. Each engine change recomputes _state, pushes LEDs and
 * bridge state while headset buttons are enabled, and registers or releases the hotkey. Signals
 * from every source are posted to the window dispatcher and mapped against the current _state by
 * HeadsetControl.Decide. Execute then runs the resulting action. PrefsChanged must be called after
 * settings change, and Dispose undoes what Start set up.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using VelreVan.Calls;
using VelreVan.Ui;
using Garvora.Core.Support;

namespace VelreVan.Platform.Headset;

/// <summary>
/// Управление кнопками гарнитуры — три независимых входа:
/// <list type="bullet">
///   <item>Bluetooth CallControl — кнопка, телефон не выдаёт себя за медиаплеер;</item>
///   <item>HID-устройства — кнопку ловит и неактивное приложение;</item>
///   <item>медиа-клавиша Play/Pause — только пока есть звонок и включена настройка, чтобы за
///   приложением не оставалась глобальная кнопка на весь сеанс.</item>
/// </list>
/// Первые два работают независимо от переднего плана; медиа-клавиша — только активная
/// регистрация через WM_HOTKEY.
/// </summary>
internal sealed class HeadsetHub : IDisposable
{
    /// <summary>
    /// The same id is passed to RegisterHotKey and UnregisterHotKey and checked in WndProc, so all
    /// three must agree.
    /// </summary>
    private const int HotkeyId = 0x0C25;
    private const int WmHotkey = 0x0312;
    private const uint VkMediaPlayPause = 0xB3;
    /// <summary>
    /// MOD_NOREPEAT stops a held key from producing repeated WM_HOTKEY messages, which would
    /// otherwise toggle the call several times.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private readonly PhoneHost _host;
    private readonly Window _window;
    private readonly Action<string> _answer;
    private readonly ICoreLog _log;
    private readonly HidTelephony _hid;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, and each tick only starts a background rescan.
    /// </summary>
    private readonly DispatcherTimer _rescan = new() { Interval = TimeSpan.FromSeconds(20) };
    private CallControlBridge? _bt;
    private HwndSource? _source;
    /// <summary>
    /// Holds the last state seen. OnEngineChanged passes it to the bridge as the previous state,
    /// and OnSignal and WndProc use it to decide what a button means.
    /// </summary>
    private HeadsetCallState _state = HeadsetCallState.Idle;
    /// <summary>
    /// Tracks whether the registration is currently held, so SetHotkey never registers twice or
    /// unregisters what it doesn't own.
    /// </summary>
    private bool _hotkey;

    /// <summary>
    /// Set in the constructor and cleared in Dispose only if no newer instance has replaced it.
    /// </summary>
    public static HeadsetHub? Current { get; private set; }

    public HeadsetHub(PhoneHost host, Window window, Action<string> answer, ICoreLog log)
    {
        Current = this;
        _host = host;
        _window = window;
        _answer = answer;
        _log = log;
        _hid = new HidTelephony(m => log.Info("headset", m));
        // HID signals are posted to the window dispatcher so OnSignal reads _state on the same
        // thread that OnEngineChanged writes it.
        _hid.Signal += (s, name) =>
            _window.Dispatcher.BeginInvoke(() => OnSignal(s, "HID " + name));
        _rescan.Tick += (_, _) => Rescan();
    }

    public void Start()
    {
        // EnsureHandle creates the HWND even before the window is shown, so the hook and hotkey
        // have a target.
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);

        _bt = CallControlBridge.TryCreate(m => _log.Info("headset", m));
        if (_bt != null)
            _bt.Signal += s => _window.Dispatcher.BeginInvoke(() => OnSignal(s, "Bluetooth"));

        Rescan();
        _rescan.Start();
        if (_host.Engine is { } e) e.Changed += OnEngineChanged;
        // This initial call syncs with calls that already exist. Without an engine it returns at
        // once.
        OnEngineChanged();
    }

    /// <summary>Без настройки «Кнопки гарнитуры» устройства не перебираем.</summary>
    private void Rescan()
    {
        if (!_host.Prefs.HeadsetButtons) return;
        // The scan runs off the UI thread, and its task is discarded.
        _ = Task.Run(_hid.Rescan);
    }

    private void OnEngineChanged()
    {
        if (_host.Engine is not { } e) return;
        var next = HeadsetCallState.Of(e.Calls);
        var prev = _state;
        _state = next;

        // _state is updated even with the setting off, so enabling it later starts from current
        // calls. The hotkey decision below doesn't depend on this setting.
        if (_host.Prefs.HeadsetButtons)
        {
            var leds = HeadsetLeds.Of(next);
            _ = Task.Run(() => _hid.Apply(leds));
            _bt?.Apply(prev, next, e.Calls);
        }

        SetHotkey(MediaKeyPolicy.Capture(_host.Prefs.MediaKeyAnswer, next));
    }

    private void OnSignal(HeadsetSignal signal, string from)
    {
        // With headset buttons disabled, signals from HID and Bluetooth are dropped here.
        if (!_host.Prefs.HeadsetButtons || _host.Engine is not { } e) return;
        Execute(e, HeadsetControl.Decide(signal, _state), $"{from}: {signal}");
    }

    private void Execute(PhoneEngine e, HeadsetAction action, string why)
    {
        switch (action)
        {
            case HeadsetAction.Answer a:
                _log.Info("headset", why + " → ответить");
                // Answering goes through the callback given to the constructor, not through the
                // engine.
                _answer(a.CallId);
                break;
            case HeadsetAction.Decline d:
                _log.Info("headset", why + " → отклонить");
                e.Reject(d.CallId, false);
                break;
            case HeadsetAction.HangUp h:
                _log.Info("headset", why + " → положить");
                e.Hangup(h.CallId);
                break;
            case HeadsetAction.Mute m:
                _log.Info("headset", why + (m.On ? " → микрофон выкл" : " → микрофон вкл"));
                e.Mute(m.CallId, m.On);
                break;
        }
    }

    private void SetHotkey(bool on)
    {
        // This is a no-op when nothing changes or before Start has created the window source.
        if (on == _hotkey || _source is null) return;
        if (on)
        {
            // If another application holds the key, _hotkey stays false, so the next call with
            // true tries again.
            _hotkey = NativeHotkey.RegisterHotKey(_source.Handle, HotkeyId, ModNoRepeat, VkMediaPlayPause);
            _log.Info("headset", _hotkey
                ? "медиа-клавиша Play/Pause перехвачена на время звонка"
                : "медиа-клавиша занята другим приложением — ответ ею недоступен");
        }
        else
        {
            NativeHotkey.UnregisterHotKey(_source.Handle, HotkeyId);
            _hotkey = false;
            _log.Info("headset", "медиа-клавиша Play/Pause отпущена");
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only the message carrying this hotkey's id is marked handled, and every other message
        // passes through.
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId && _host.Engine is { } e)
        {
            handled = true;
            // The setting is checked again because the key can stay registered until the next
            // SetHotkey call.
            if (_host.Prefs.MediaKeyAnswer)
                Execute(e, HeadsetControl.Decide(HeadsetSignal.Toggle, _state), "медиа-клавиша");
        }
        return nint.Zero;
    }

    /// <summary>Настройку изменили — проходы по устройствам и захват перепроверяем.</summary>
    public void PrefsChanged()
    {
        // Turning the setting off sends an all-off LED state. The Bluetooth bridge is left as it
        // was.
        if (!_host.Prefs.HeadsetButtons)
            _ = Task.Run(() => _hid.Apply(new HeadsetLeds(false, false, false)));
        else
            Rescan();
        SetHotkey(MediaKeyPolicy.Capture(_host.Prefs.MediaKeyAnswer, _state));
    }

    public void Dispose()
    {
        _rescan.Stop();
        // The hotkey is released while the window handle is still hooked and valid.
        SetHotkey(false);
        _source?.RemoveHook(WndProc);
        if (_host.Engine is { } e) e.Changed -= OnEngineChanged;
        _bt?.Dispose();
        _hid.Dispose();
        if (Current == this) Current = null;
    }

    private static class NativeHotkey
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(nint hwnd, int id);
    }
}
