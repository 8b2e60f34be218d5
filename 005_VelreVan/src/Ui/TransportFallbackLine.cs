/*
 * Shows a shared status line only while signalling runs over the backup path or audio goes through
 * the relay, and stays collapsed otherwise. It listens to the engine's Changed event between
 * Loaded and Unloaded and rebuilds its content on each change. The two static helpers format the
 * signalling and last-media-path lines as plain strings.
 */
namespace VelreVan.Ui;

using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Diag;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

/// <summary>Общая строка «sig backup» · «media via the relay» на всех поверхностях.</summary>
public sealed class TransportFallbackLine : ContentControl
{
    private readonly PhoneShell _shell;

    public TransportFallbackLine(PhoneShell shell)
    {
        _shell = shell;
        Margin = new System.Windows.Thickness(4, 8, 0, 0);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalTransportFallback));
        // Update runs right away so the line shows the current state before the first Changed
        // event. With no engine, both flags come out false and the control collapses.
        Loaded += (_, _) => { if (_shell.Host.Engine is { } e) e.Changed += Update; Update(); };
        Unloaded += (_, _) => { if (_shell.Host.Engine is { } e) e.Changed -= Update; };
    }

    private void Update()
    {
        var engine = _shell.Host.Engine;
        var backup = engine != null && TransportReport.ViaBackup(engine.SignalingPath, engine.Line.Registered);
        // The relay check gets the media path, the time it was observed, and the current Unix time
        // in milliseconds.
        var relay = engine?.LastMediaPath is { } mp
            && TransportReport.AudioViaRelay(mp.Item1, mp.Item2, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (!backup && !relay) { Content = null; Visibility = System.Windows.Visibility.Collapsed; return; }

        var panel = new StackPanel();
        // OfType<string> drops the null entries, so a single active flag produces just its own
        // text with no stray separator. When both flags are set, the output is "backup · relay".
        var line = string.Join(" · ",
            new[]
            {
                backup ? PhoneStrings.TransportViaBackup : null,
                relay ? PhoneStrings.TransportAudioViaRelay : null,
            }.OfType<string>());
        panel.Children.Add(Kit.Text(line, "Garvora.Text.Body", 0)
            .TestId("transport_fallback_text"));
        // Only the backup case gets the extra explanatory caption.
        if (backup)
            panel.Children.Add(Kit.Caption(PhoneStrings.TransportBackupHint, 0));
        Content = panel;
        Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>Строка сигнализации вызова: прямой путь, резерв или название пути.</summary>
    public static string? SignalingTechLine(SignalingPath? path)
    {
        if (path is not { } p) return null;
        // The fallback check comes first. A fallback path always reads as "backup", DirectTls
        // reads as "direct", and any other path shows its wire name.
        var word = SignalingPaths.IsFallback(p) ? PhoneStrings.TransportSignalingBackup
            : (p == SignalingPath.DirectTls ? PhoneStrings.TransportSignalingDirect
            : SignalingPaths.Wire(p));
        return PhoneStrings.TransportSignalingRow + ": " + word;
    }

    /// <summary>Строка последнего медиапути.</summary>
    public static string MediaTechLine((MediaPath Path, long ObservedMs)? last)
        => last is { } mp
            ? PhoneStrings.MediaLastPath(CallView.MediaPathWord(mp.Path))
            : PhoneStrings.MediaLastPathNone;
}
