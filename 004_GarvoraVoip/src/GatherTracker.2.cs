namespace Garvora.Voip;

/// <summary>Чем кончился сбор, когда <see cref="GatherTracker"/> решает, кончено ли.</summary>
public enum GatherOutcome
{
    /// <summary>Состояние сбора перешло из <c>gathering</c> в <c>complete</c>.</summary>
    Complete,

    /// <summary>Пришёл <c>relay</c>, или <see cref="GatherTracker.SrflxGraceMs"/> прошло после
    /// <c>srflx</c> без <c>relay</c>.</summary>
    Usable,

    /// <summary>Потолок ожидания (<see cref="GatherTracker.CeilingMs"/>) без объявленного конца.</summary>
    Timeout,
}

/// <summary>Чем кончился сбор ICE-кандидатов.</summary>
public sealed record GatherReport(
    GatherOutcome Outcome,
    int ElapsedMs,
    IReadOnlyDictionary<string, int> Counts,
    bool IceRestart,
    IReadOnlyList<IceServerGather>? Servers = null,
    IReadOnlyList<string>? RelayProtocols = null,
    bool ServersConfigured = false);

/// <summary>Один <c>iceServers[]</c>: когда пришёл первый кандидат и какая была ошибка.</summary>
/// <param name="FirstCandidateMs">Через сколько мс после старта пришло хоть что-то по этому серверу. <c>null</c> — не ответил ни разу.</param>
/// <param name="ErrorCode">STUN-код из <c>icecandidateerror</c>.</param>
public sealed record IceServerGather(string Url, int? FirstCandidateMs, int? ErrorCode, string? ErrorText);

/// <summary>
/// Логика окончания сбора ICE-кандидатов, вынесенная чистой — без таймеров и
/// сокетов. <c>nowMs</c> передаётся вызывателем — чистому ядру всё равно.
/// </summary>
public sealed class GatherTracker
{
    int _startedAt, _srflxGraceMs, _ceilingMs;

    /// <summary>Сколько ждать после первого <c>srflx</c>-кандидата, когда <c>relay</c> ещё не пришёл.</summary>
    public const int SrflxGraceMs = 300;

    /// <summary>Потолок ожидания, даже когда конец сбора не объявлен.</summary>
    public const int CeilingMs = 8000;

    /// <summary>Число кандидатов по <c>typ</c>.</summary>
    readonly Dictionary<string, int> _counts = [];

    /// <summary>
    /// Distinct protocols, kept in the order they were first seen.
    /// </summary>
    readonly List<string> _relayProtocols = [];

    /// <summary><c>iceServers[]</c> — их первые кандидаты и/или
    /// <c>icecandidateerror</c> у каждого.</summary>
    readonly Dictionary<string, IceServerGather> _servers = [];

    /// <summary>
    /// Keeps first-seen order, so reports list servers in a stable order.
    /// </summary>
    readonly List<string> _serverOrder = [];

    int? _firstSrflxAt;
    bool _sawGathering, _complete;
    GatherReport? _result;

    public GatherTracker(string? ufrag, int startedAt, bool serversConfigured, bool iceRestart,
        int srflxGraceMs = SrflxGraceMs, int ceilingMs = CeilingMs)
    {
        (_startedAt, _srflxGraceMs, _ceilingMs) = (startedAt, srflxGraceMs, ceilingMs);
        Ufrag = ufrag;
        ServersConfigured = serversConfigured;
        IceRestart = iceRestart;
    }

    /// <summary>ICE <c>ufrag</c> этого одного сбора, если узнан. <c>null</c> — не фильтруем.</summary>
    public string? Ufrag { get; }

    public bool ServersConfigured { get; }

    public bool IceRestart { get; }

    /// <summary>Сбор перебит через <see cref="Supersede"/>.</summary>
    public bool IsSuperseded { get; private set; }

    public GatherReport? Done => _result;

    public void OnState(string state)
    {
        switch (state.ToLowerInvariant())
        {
            case "gathering": _sawGathering = true; break;
            // "complete" counts only after "gathering" was seen. Other states are ignored.
            case "complete" when _sawGathering: _complete = true; break;
        }
    }

    /// <summary>Кандидат одного <c>iceServer</c>-а. С чужим <c>ufrag</c> или без <c>typ</c> не считается.
    /// Первый <c>srflx</c> запускает отсчёт <see cref="SrflxGraceMs"/>.</summary>
    public void OnCandidate(string sdp, string serverUrl, int atMs)
    {
        // A candidate without a ufrag field is still counted when Ufrag is set.
        if (Ufrag is not null && Field(sdp, "ufrag") is { } u && u != Ufrag) return;
        // Without typ nothing is recorded, not even the server's first-candidate time.
        if (Field(sdp, "typ") is not { } typ) return;

        _counts[typ] = _counts.GetValueOrDefault(typ) + 1;
        if (typ == "srflx") _firstSrflxAt ??= atMs;
        if (typ == "relay" && !string.IsNullOrEmpty(serverUrl))
        {
            var proto = RelayProtocol(serverUrl);
            if (!_relayProtocols.Contains(proto)) _relayProtocols.Add(proto);
        }

        if (!string.IsNullOrEmpty(serverUrl))
        {
            var prev = _servers.GetValueOrDefault(serverUrl);
            // Only the first candidate's time is kept, and an earlier error stays. The time is
            // clamped to 0 when atMs is before the start.
            if (prev?.FirstCandidateMs is null)
                Note(new IceServerGather(serverUrl, Math.Max(0, atMs - _startedAt), prev?.ErrorCode, prev?.ErrorText));
        }
    }

    /// <summary>Событие <c>icecandidateerror</c> по одному <c>iceServers[]</c>.</summary>
    public void OnError(string url, int code, string? text)
    {
        if (string.IsNullOrEmpty(url)) return;
        var prev = _servers.GetValueOrDefault(url);
        // A later error replaces the earlier code and text but keeps the first-candidate time.
        // Text is cut to 80 characters.
        Note(new IceServerGather(url, prev?.FirstCandidateMs, code, text?.Length > 80 ? text[..80] : text));
    }

    void Note(IceServerGather s)
    {
        if (!_servers.ContainsKey(s.Url)) _serverOrder.Add(s.Url);
        _servers[s.Url] = s;
    }

    /// <summary>Готовый отчёт, собранный снаружи. Первый <see cref="Adopt"/> задаёт <see cref="Done"/>;
    /// следующие ничего не меняют.</summary>
    public void Adopt(GatherReport report) { if (_result is null) _result = report; }

    /// <summary>Помечает сбор перебитым: пока отчёта нет, <see cref="Decide"/> вернёт
    /// <see cref="Decision.Superseded"/>.</summary>
    public void Supersede() => IsSuperseded = true;

    public Decision Decide(int nowMs)
    {
        // Once a report exists it is returned on every call, even after Supersede.
        if (_result is not null) return new Decision.Done(_result);
        // Superseding sets no report, so a later Adopt still fills Done.
        if (IsSuperseded) return new Decision.Superseded();

        var elapsed = nowMs - _startedAt;
        // Precedence: complete, then any relay, then srflx grace expired, then ceiling.
        GatherOutcome? outcome = _complete
            ? GatherOutcome.Complete
            : _counts.GetValueOrDefault("relay") > 0
                ? GatherOutcome.Usable
                : _firstSrflxAt is { } t && nowMs - t >= _srflxGraceMs
                    ? GatherOutcome.Usable
                    : elapsed >= _ceilingMs
                        ? GatherOutcome.Timeout
                        : null;
        if (outcome is null)
        {
            var captcha = _ceilingMs - elapsed;
            var ground = _firstSrflxAt is { } s ? s + _srflxGraceMs - nowMs : int.MaxValue;
            // Waits until the nearer of ceiling and grace end, at least 1 ms. Example: start 0,
            // srflx at 100, now 250, grace 300, ceiling 8000 gives captcha 7750, ground 150, so
            // Wait(150).
            return new Decision.Wait(Math.Max(1, Math.Min(captcha, ground)));
        }

        // Counts and server lists are copied, so later events do not change a finished report.
        _result = new GatherReport(outcome.Value, Math.Max(0, elapsed), new Dictionary<string, int>(_counts), IceRestart,
            [.. _serverOrder.Select(u => _servers[u])], [.. _relayProtocols], ServersConfigured);
        return new Decision.Done(_result);
    }

    /// <summary><c>ice-ufrag</c>-строка SDP, чтобы совместить с <see cref="Ufrag"/>.
    /// <c>null</c> — строки нет.</summary>
    public static string? UfragOfSdp(string sdp)
    {
        foreach (var raw in SipUri.Lines(sdp))
        {
            var l = raw.Trim();
            // The first matching line wins. The prefix match is case-sensitive.
            if (l.StartsWith("a=ice-ufrag:", StringComparison.Ordinal)) return l["a=ice-ufrag:".Length..].Trim();
        }

        return null;
    }

    /// <summary>Протокол relay по URL сервера: <c>turns:</c> всегда TLS, <c>transport=tcp</c> — TCP,
    /// остальное UDP.</summary>
    public static string RelayProtocol(string url)
    {
        var l = url.ToLowerInvariant();
        if (l.StartsWith("turns:", StringComparison.Ordinal)) return "tls";
        return l.Contains("transport=tcp") ? "tcp" : "udp";
    }

    /// <summary>Значение <paramref name="key"/> в строке кандидата вида <c>key value</c>.</summary>
    internal static string? Field(string sdp, string key)
    {
        // Splits on single spaces and matches the key exactly. The value is the token after the
        // key's first occurrence.
        var toks = sdp.Trim().Split(' ');
        var i = Array.IndexOf(toks, key);
        // A key that is the last token has no value and gives null.
        return i >= 0 && i + 1 < toks.Length ? toks[i + 1] : null;
    }

    /// <summary>Решение одного кадра из <see cref="GatherTracker"/>: ждать ещё <c>Wait(ms)</c>
    /// или готово <c>Done(report)</c>.</summary>
    public abstract record Decision
    {
        public sealed record Wait(int Ms) : Decision;
        public sealed record Done(GatherReport Report) : Decision;

        /// <summary>Сбор перебит через <see cref="GatherTracker.Supersede"/> — ждать дальше не нужно.</summary>
        public sealed record Superseded : Decision;
    }
}
