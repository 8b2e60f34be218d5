/*
 * Shows a readiness banner for the phone line and the call routes that fit the number being
 * dialled. When the owner element loads, the panel subscribes Render to three change sources: the
 * features hub, the shell data and the call engine if one exists. It unsubscribes when the owner
 * unloads. Update stores the typed text and renders again. Each render rebuilds the banner,
 * switches HasLine and then fills either ConnectVia (when there is no line) or Others (when there
 * is a line), but only when the typed text gives a dial target.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Offline;
using System.Windows.Threading;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Handoff;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using VelreVan.UiModel;

namespace VelreVan.Ui;

/// <summary>
/// Панель дозвона: баннер готовности линии и выбор маршрута для набранного номера.
/// Без линии — предложение подключить её (<see cref="ConnectFlow"/>) и последние цифры
/// предложенной линии; с линией — переход к другим способам связи.
/// </summary>
internal sealed class DialWaysPanel
{
    private readonly PhoneShell _shell;
    private readonly FrameworkElement _owner;
    private string _typed = "";

    public DialWaysPanel(PhoneShell shell, FrameworkElement owner)
    {
        _shell = shell;
        _owner = owner;
        // The engine is looked up again on every Loaded and Unloaded, so the handler is attached
        // and removed through the same lookup.
        owner.Loaded += (_, _) =>
        {
            Hub.Changed += Render;
            _shell.Data.Changed += Render;
            if (_shell.Host.Engine is { } engine) engine.Changed += Render;
            Render();
            Hub.RefreshAsync(false);
        };
        owner.Unloaded += (_, _) =>
        {
            Hub.Changed -= Render;
            _shell.Data.Changed -= Render;
            if (_shell.Host.Engine is { } engine) engine.Changed -= Render;
        };
    }

    public ContentControl Readiness { get; } = new() { Margin = new Thickness(0, 0, 0, 8) };
    public StackPanel ConnectVia { get; } = new();
    /// <summary>Вторичный маршрут под полем набора: «Другие способы».</summary>
    public StackPanel Others { get; } = new();
    /// <summary>Есть ли у устройства телефонная линия. До её загрузки — да: строки показаны с первого такта.</summary>
    public bool HasLine { get; private set; } = true;
    public event Action? LineChanged;

    /// <summary>
    /// The hub is resolved through the shell on each access and is never stored in a field.
    /// </summary>
    private CallFeaturesHub Hub => PhoneShellFeatures.Features(_shell);
    public Func<string, string?>? TranslateLang { get; set; }

    /// <summary>Перерисовать: и при наборе номера, и когда загрузилась линия устройства.</summary>
    public void Update(string typed)
    {
        _typed = typed;
        Render();
    }

    private void Render()
    {
        // Change events can arrive on other threads, so Render queues itself on the owner's
        // dispatcher and returns. All UI changes below then run on the UI thread.
        if (!_owner.Dispatcher.CheckAccess()) { _owner.Dispatcher.BeginInvoke(Render); return; }
        var connection = _shell.Host.Connector.Account;
        var extension = _shell.Data.Extension;
        // Регистрация этого устройства — по его записи в списке устройств; записи нет — неизвестно.
        var mine = connection is null ? null : extension?.DeviceList.FirstOrDefault(d => d.ConnectionId == connection.ConnectionId)?.Registered;
        // A missing extension counts as enabled, and mine stays null when there is no account or
        // no device entry matches this connection.
        var line = LineReadiness.Of(_shell.Host.Engine?.Line, connection is not null, extension?.Enabled ?? true, _shell.Data.Offline, mine);
        // With no line the banner is shown even if the view settings hide it.
        if (_shell.View.Visible(PhoneUiElement.DialLineReadiness) || line.NoLine)
        {
            Readiness.Content = new StateBanner
            {
                Kind = line.Problem ? StateBannerKind.Severe : line.Ready ? StateBannerKind.Success : StateBannerKind.Neutral,
                Text = CallFeaturesHub.T(line.Text),
            };
            Readiness.Visibility = Visibility.Visible;
        }
        else
        {
            Readiness.Visibility = Visibility.Collapsed;
        }

        // HasLine starts as true. For example, the first render with NoLine true sets it to false
        // and raises LineChanged once. Later renders with NoLine still true raise nothing.
        if (HasLine == line.NoLine) { HasLine = !line.NoLine; LineChanged?.Invoke(); }
        // Both route panels are cleared on every render, so buttons from an earlier number never
        // remain.
        ConnectVia.Children.Clear();
        Others.Children.Clear();
        // Text without any digit skips the parser and leaves nothing to offer. The parser can also
        // return null.
        var number = _typed.Any(char.IsDigit) ? CallRequestParser.DialTarget(_typed) : null;
        if (number is null) return;

        var route = Hub.ConnectLine;
        if (line.NoLine)
        {
            if (ConnectFlow.Offered(route, number))
            {
                // Цельное предложение одной кнопкой; пока подключение идёт — кнопка неактивна.
                var body = CallFeaturesHub.T(ConnectFlow.OfferLabel(route)).TrimEnd();
                // A connect attempt counts as busy while its active step is not terminal.
                var busy = Hub.Connect.Active?.Step is { Terminal: false };
                var action = Kit.Button(body, true, PhoneUiElements.Id(PhoneUiElement.DialConnectManual), () => Hub.StartConnectAsync(number));
                action.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                action.MinHeight = 44;
                action.Margin = new Thickness(0, 4, 0, 4);
                // The button is enabled only when a route exists, it can be ordered, and no
                // connect attempt is busy.
                action.IsEnabled = route is { CanOrder: true } && !busy;
                ConnectVia.Children.Add(action);
                if (ConnectFlow.OfferPending(route)) ConnectVia.Children.Add(Kit.Caption(PhoneStrings.LineAfterPbxUpdate, 4));
            }
            // Номер предложенной линии — только для внешнего номера.
            if (route?.CandidateLast4 is { } cand && CallVia.IsExternal(number))
                ConnectVia.Children.Add(Kit.Caption(PhoneStrings.CbCandidate(cand), 4).TestId("connect_candidate"));
            return;
        }

        // If the hub lists no ways for the number, the "other ways" button is not added.
        if (Hub.Ways(number).Count == 0) return;
        var other = Kit.TextButton(PhoneStrings.WaysOther, "dial_other_ways",
            () => Hub.ShowWaysAsync(number, _shell.Data.NameOf(number), TranslateLang?.Invoke(number)));
        other.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        other.MinHeight = 40;
        other.Margin = new Thickness(0, 4, 0, 0);
        Others.Children.Add(other);
    }
}
