using System.Windows;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Diag;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace VelreVan.Ui;

/// <summary>Строка-предупреждение под звонком: разговор упал на запасной путь.
/// Подпись — в <see cref="TransportReport"/>, здесь только показать и не
/// мигать: путь держится весь разговор, окно ничего не меняет.</summary>
public sealed class TransportFallbackLine : ContentControl
{
    /// <summary>
    /// The engine is read through the shell on every use rather than cached, because Host.Engine
    /// may be null or replaced.
    /// </summary>
    private readonly PhoneShell _shell;

    public TransportFallbackLine(PhoneShell shell)
    {
        _shell = shell;
        Margin = new Thickness(4, 8, 0, 0);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.TransportFallbackText));
        // Subscribes on Loaded and unsubscribes on Unloaded so a detached line holds no handler on
        // the engine.
        Loaded += (_, _) =>
        {
            var engine = _shell.Host.Engine;
            if (engine is not null) engine.Changed += Update;
            // First render runs immediately; without it the line stays blank until the engine next
            // raises Changed.
            Update();
        };
        Unloaded += (_, _) =>
        {
            var engine = _shell.Host.Engine;
            if (engine is not null) engine.Changed -= Update;
        };
    }

    private void Update()
    {
        var engine = _shell.Host.Engine;
        var signal = engine is not null
            && TransportReport.ViaBackup(engine.SignalingPath, engine.Line.Registered);
        // Relay state is judged against the current time, so the same LastMediaPath can stop
        // counting once it ages.
        var audioViaRelay = engine?.LastMediaPath is var (path, ms)
            && TransportReport.AudioViaRelay(path, ms, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Neither condition holds: collapse so the line takes no space under the call.
        if (!signal && !audioViaRelay)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        var panel = new StackPanel();
        // Empty parts are dropped so one active warning shows without a dangling " · " separator.
        var head = string.Join(" · ", new[]
        {
            signal ? PhoneStrings.TransportViaBackup : "",
            audioViaRelay ? PhoneStrings.TransportAudioViaRelay : "",
        }.Where(s => s.Length > 0));
        panel.Children.Add(Kit.Text(head, "Garvora.Text.Body", 0)
            .TestId("transport_fallback_text"));
        // The backup hint is shown only for the signalling fallback, not for relayed audio alone.
        if (signal) panel.Children.Add(Kit.Caption(PhoneStrings.TransportBackupHint, 0));
        Content = panel;
        Visibility = Visibility.Visible;
    }

    /// <summary>Строка настроек звонка: по какому пути прошёл последний вызов
    /// (из CDR) и какой активен; null — для этого провайдера не считали</summary>
    public static string? SignalingTechLine(SignalingPath? path)
    {
        // Null path means nothing to report, so the caller shows no row.
        if (path is not { } p) return null;
        // Any fallback path reads as "backup", plain UDP as "direct"; other paths show their wire
        // name.
        var word = SignalingPaths.IsFallback(p) ? PhoneStrings.TransportSignalingBackup
            : p == SignalingPath.Udp ? PhoneStrings.TransportSignalingDirect
            : SignalingPaths.Wire(p);
        return PhoneStrings.TransportSignalingRow + ": " + word;
    }

    /// <summary>Строка медиа: <c>PhoneStrings.MediaLastPath</c>, но с словом
    /// по режиму (auto выдаёт назад обёртку, а не цель).</summary>
    public static string MediaTechLine((MediaPath, long)? last) =>
        last is not var (path, _) ? PhoneStrings.MediaLastPathNone
            : PhoneStrings.MediaLastPath(CallView.MediaPathWord(path));
}
