using System.Text;

using VelreVan.Check;

namespace VelreVan.Diag;

/// <summary>
/// Сборка и отправка отчётов в поддержку одними и теми же путями: отчёт собирается, отправляется,
/// и облаку сообщается номер отправленного отчёта.
/// </summary>
public sealed class SupportReporter
{
    public const string SourceCallHelp = "call-help";
    public const string SourceCheck = "channel_test";

    public SupportReporter(
        Func<string, IReadOnlyList<string>, CancellationToken, Task<DiagnosticsReport>> build,
        Func<DiagnosticsReport, CancellationToken, Task<DiagnosticsSent>> send,
        Func<string, CancellationToken, Task>? supportSent = null,
        Action<string>? log = null)
    {
        _build = build; _send = send; _supportSent = supportSent; _log = log;
    }

    private readonly Func<string, IReadOnlyList<string>, CancellationToken, Task<DiagnosticsReport>> _build;
    private readonly Func<DiagnosticsReport, CancellationToken, Task<DiagnosticsSent>> _send;
    private readonly Func<string, CancellationToken, Task>? _supportSent;
    private readonly Action<string>? _log;

    public async Task<DiagnosticsSent> SendAsync(string source, IReadOnlyList<string>? screenLines = null,
        CancellationToken ct = default)
    {
        var report = await _build(source, screenLines ?? [], ct).ConfigureAwait(false);
        var sent = await _send(report, ct).ConfigureAwait(false);
        _log?.Invoke($"отчёт в поддержку ({source}) отправлен: diag={sent.DiagId}, частей {sent.Parts}");
        // Провал сообщения об отправке не мешает пользователю, но в логе он отразится.
        if (_supportSent is not null)
        {
            try { await _supportSent(sent.DiagId, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            { _log?.Invoke("supportReport не сообщён облаку: " + e.GetType().Name); }
        }
        return sent;
    }

    /// <summary>Отчёт с источником <c>remote-log</c>, без строк экрана.</summary>
    public async Task<DiagnosticsSent> SendRemoteLogAsync(CancellationToken ct = default)
    {
        var send = _send;
        var report = await _build("remote-log", [], ct).ConfigureAwait(false);
        return await send(report, ct).ConfigureAwait(false);
    }

    /// <summary>Тот же отчёт, но текстом — для локального сохранения или ручной отправки.</summary>
    public async Task<string> RenderTextAsync(string source, IReadOnlyList<string>? screenLines = null,
        CancellationToken ct = default)
        => RenderText(await _build(source, screenLines ?? [], ct).ConfigureAwait(false));

    /// <summary>Строки звукового теста для отчёта: фаза, исход, «нет соединения» и петля слуха.
    /// Без теста в отчёте эти строки не появляются.</summary>
    public static void AddSoundCheck(IDictionary<string, string> snapshot, SoundCheckRun? run)
    {
        if (run is null) return;
        // Имена в стиле Android-клиента (CONNECT, PASS и т.д.).
        snapshot["soundCheck"] = AndroidName(run.Phase) + " " + AndroidName(run.Result) + (run.NoConnect ? " no-connect" : "");
        if (run.Loop is { } l) snapshot["echoLoop"] = l.Summary;
    }

    /// <summary>Имя в стиле Android-клиента: <c>SoundCheckResult.Pass → "PASS"</c>, <c>SoundCheckPhase.Connect → "CONNECT"</c>.</summary>
    private static string AndroidName(Enum value)
    {
        var name = value.ToString();
        var b = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) b.Append('_');
            b.Append(char.ToUpperInvariant(name[i]));
        }
        return b.ToString();
    }

    public static string RenderText(DiagnosticsReport r)
    {
        var sb = new StringBuilder();
        sb.Append("Garvora Phone ").Append(r.AppVersion).Append(" · ").AppendLine(r.OsVersion);
        sb.Append("source=").Append(r.Source).Append(" env=").Append(r.Env)
          .Append(" lang=").Append(r.Lang ?? "-").Append(" tz=").Append(r.TimeZone ?? "-")
          .Append(" location=").AppendLine(r.LocationId ?? "-");
        var sc = PhoneDiagnostics.ValidSupportCode(r.SupportCode);
        if (sc is not null) sb.Append("sc=").AppendLine(sc);
        foreach (var (k, v) in r.Snapshot) sb.Append(k).Append(": ").AppendLine(DiagScrubber.Scrub(v));
        sb.AppendLine();
        foreach (var line in r.LogLines) sb.AppendLine(DiagScrubber.Scrub(line));
        return sb.ToString();
    }
}
