/*
 * Keeps one PaRpc line per account key, creating it on demand on a single shared loop and
 * replacing it when a registration arrives under a different lowercased key. The lock guards the
 * line, key and disposed flag, while old lines are closed and events raised outside it.
 */
using System;
using System.Threading;
using Garvora.Voip;

namespace VelreVan.Api;

// Мост между жизненным циклом телефонного модуля и линией Portable Audio.
// При перерегистрации под тем же аккаунтом линия сохраняется, под другим —
// пересоздаётся.
public sealed class PaRpcAdapter : IDisposable
{
    private readonly Action<string, Action<int>> _send;
    private readonly Func<IPaLoop> _loopFactory;
    private readonly Action<string> _log;

    private readonly Lock _lock = new();
    private IPaLoop? _loop;
    private PaRpc? _line;
    private string? _key;
    private bool _disposed;

    // Выключенный адаптер не реагирует на регистрацию.
    public bool Enabled { get; set; } = true;

    public PaRpcAdapter(
        Action<string, Action<int>> send, Action<string>? log = null, Func<IPaLoop>? loop = null)
    {
        _send = send;
        _log = log ?? (_ => { });
        // The default loop logs a thread error by its exception type name only.
        _loopFactory = loop ?? (() => new PaLoop(error =>
            _log("garvora.phone: ошибка потока: " + error.GetType().Name)));
    }

    /// <summary>
    /// Reading this before any registration or after OnLineGone creates a keyless line.
    /// </summary>
    public PaRpc Line { get { lock (_lock) return _line ??= NewLine(); } }

    /// <summary>
    /// With no line yet, this returns fresh default capabilities and does not create a line.
    /// </summary>
    public PaCapabilities Capabilities => _line?.Capabilities ?? new PaCapabilities();

    // Сообщает о замене линии.
    public event Action<PaRpc>? LineChanged;
    public event Action<PaCapabilities>? CapabilitiesChanged;

    private PaRpc NewLine()
    {
        // The loop is created once and every later line reuses it.
        _loop ??= _loopFactory();
        var line = new PaRpc(_send, _loop, _log, "windows");
        line.CapabilitiesChanged += c =>
        {
            // A replaced line that still reports capabilities is ignored, so subscribers hear only
            // the current line.
            if (ReferenceEquals(line, _line)) CapabilitiesChanged?.Invoke(c);
        };
        return line;
    }

    public void OnRegistered(string accountKey, string? registrar)
    {
        if (!Enabled) return;
        PaRpc? old = null;
        var changed = false;
        PaRpc line;
        lock (_lock)
        {
            if (_disposed) return;
            var key = accountKey.ToLowerInvariant();
            // A null key adopts the existing line for any account: with a keyless line,
            // registering "Bob" keeps it and stores "bob", then "alice" replaces it.
            if (_line is not null && (_key is null || _key == key)) { line = _line; }
            else { old = _line; line = _line = NewLine(); changed = true; }
            _key = key;
        }
        // Старая линия закрывается вне блокировки.
        old?.Close();
        if (changed) LineChanged?.Invoke(line);
        line.OnRegistered(registrar);
    }

    public void OnConnectionLost() => _line?.OnConnectionLost();

    public void OnInbound(string? body) => _line?.OnInbound(body);

    // Закрывает текущую линию и сбрасывает ключ аккаунта; подписчикам
    // LineChanged отдаётся новая линия.
    public void OnLineGone()
    {
        PaRpc? old;
        lock (_lock)
        {
            old = _line;
            if (old is null) return;
            _line = null;
            _key = null;
        }
        old.Close();
        _log("garvora.phone: линия снята — клиент закрыт");
        // The Line getter builds the replacement, so subscribers get a new empty line, not null.
        LineChanged?.Invoke(Line);
    }

    public void Dispose()
    {
        PaRpc? line;
        lock (_lock)
        {
            if (_disposed) return;
            // Dispose raises no LineChanged.
            _disposed = true;
            line = _line;
            _line = null;
        }
        line?.Close();
        (_loop as IDisposable)?.Dispose();
    }
}
