/*
 * Builds the upper blocks of the Home screen as WPF elements from shell data: the identity header
 * with its workplace switcher, the line readiness row, the callbacks attention row and the queues
 * card. Each block derives from HomeBlock and overrides Render, which builds a fresh element tree
 * and assigns it to Content, or sets Content to null to hide the block. ReadinessRow also listens
 * to the call engine's Changed event while it is loaded, and repaints only its icon and colours.
 * HomeKit holds the glyph constants, the flat button and the alert card that these blocks share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace VelreVan.Ui;

/// <summary>
/// Заголовок Главного: место работы, внутренний номер и имя. Если номер на месте есть, но
/// своего номера нет, заголовок просит обратиться к администратору. Предупреждение о свежести
/// стоит рядом с номером.
/// </summary>
internal sealed class StatusHeader : HomeBlock
{
    public StatusHeader(PhoneShell shell) : base(shell)
    {
    }

    /// <summary>
    /// The header combines two sources: the extension record from Home data and the account of the
    /// device connector. The extension record takes priority whenever it exists.
    /// </summary>
    protected override void Render()
    {
        var home = Shell.Data;
        var extension = home.Extension;
        var account = Shell.Host.Connector.Account;
        var panel = new StackPanel();
        panel.Children.Add(LocationSwitcher(account?.LocationName));
        // When an extension record exists, the account's extension is ignored even if the record
        // has no number. A record with a null number is exactly the "no own number" case checked
        // next.
        var inner = extension != null ? extension.Extension : account?.Extension;
        if (extension != null && inner == null)
        {
            // Своего номера нет: заголовок говорит об этом и отсылает к администратору.
            panel.Children.Add(Kit.Text(PhoneStrings.NoWorkNumber, "Garvora.Text.Title"));
            panel.Children.Add(Kit.Text(PhoneStrings.AskManager, "Garvora.Text.Body"));
        }
        else if (inner != null)
        {
            // The name follows the same priority: the record's display name first, then the
            // account's. An empty name is handled in the next line.
            var name = extension?.DisplayName ?? account?.DisplayName;
            // The " · name" suffix is added only for a non-empty name. For example, number 214
            // with no name yields just the InternalNumber text for 214.
            panel.Children.Add(Kit.Text($"{PhoneStrings.InternalNumber(inner)}{(string.IsNullOrEmpty(name) ? "" : $" · {name}")}", "Garvora.Text.Headline").TestId("home_identity_number"));
            // The linked outside number is shown only when the record's kind is exactly "external"
            // and ExternalNumber is non-null. Any other kind shows nothing extra.
            if (extension?.Kind == "external" && extension.ExternalNumber is { } linked)
                panel.Children.Add(Kit.Text(PhoneStrings.AppExternalExtension(linked), "Garvora.Text.Body"));
        }
        var note = home.ExtensionNote;
        // The age line appears only when the note is flagged as a warning and Freshness.Line
        // returns an element for it.
        if (note is { Warning: true } && Freshness.Line(note) is { } ageLine)
            panel.Children.Add(ageLine);
        // Empty or null parts are dropped before joining. With no location and number 214, the
        // footer is just the number text. With neither, it is empty.
        var footer = string.Join(" · ", new[] { account?.LocationName, inner == null ? null : PhoneStrings.InternalNumber(inner) }
            .Where(x => !string.IsNullOrEmpty(x)));
        // An empty footer falls back to the Home tab title, so the group label is never blank.
        Content = TaskGroup.Of(panel, PhoneUiElements.Id(PhoneUiElement.HomeIdentity), footer.Length > 0 ? footer : PhoneStrings.TabHome);
    }

    /// <summary>
    /// Кнопка смены места. Открывает выбор из известных за этим входом мест и отдельный пункт
    /// «Подключить другое». Отозванное место остаётся в выборе с пометкой.
    /// </summary>
    private Button LocationSwitcher(string? location)
    {
        // With no known location, the button invites the user to choose a workplace, and the
        // current-location menu item is skipped.
        var title = string.IsNullOrEmpty(location) ? PhoneStrings.ChooseWorkplace : location;
        // The action passed here does nothing. Opening the menu is wired separately, near the end
        // of this method.
        var button = Kit.TextButton(title, "location_switcher", static () => { });
        var text = new TextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var chevron = new GarvoraIcon { Glyph = "\uE70D", Margin = new Thickness(8, 0, 0, 0), FontSize = 12 };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(text);
        content.Children.Add(chevron);
        // The label from Kit.TextButton is replaced with a text-plus-chevron row, so long location
        // names trim with an ellipsis instead of pushing the chevron out.
        button.Content = content;
        // The negative left margin equals the left padding. This lines the label up with the panel
        // edge while keeping the padded hit area.
        button.Margin = new Thickness(-14, 0, 0, 0);
        button.Padding = new Thickness(14, 4, 14, 4);
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The current place is shown checked and disabled, so it cannot be chosen again.
        if (!string.IsNullOrEmpty(location))
            menu.Items.Add(new MenuItem { Header = location, IsChecked = true, IsEnabled = false }.TestId("location_current"));
        // Every other known device gets an item. Revoked ones only get a suffix and stay
        // clickable.
        foreach (var device in Shell.Host.Connector.Others)
        {
            var revoked = Shell.Host.Connector.IsRevoked(device);
            var item = new MenuItem
            {
                Header = revoked
                    ? device.LocationName + " · " + PhoneStrings.BrdPlacesDeviceDisabled
                    : device.LocationName,
            }.TestId($"location_switch_{device.LocationId}");
            // The key is computed before the lambda, so each handler captures its own device's
            // key.
            var key = PhoneDeviceConnector.LineKey(device);
            // The switch is started without awaiting; the discard only drops the returned task.
            item.Click += (_, _) => _ = Shell.SwitchViewAsync(key);
            menu.Items.Add(item);
        }
        var connect = new MenuItem { Header = PhoneStrings.ConnectAnotherPlace }.TestId("location_connect_another");
        connect.Click += (_, _) => _ = Shell.SwitchLocationAsync();
        menu.Items.Add(connect);
        button.ContextMenu = menu;
        // A ContextMenu normally opens on right click. Here a left click opens it, placed below
        // the button by PlacementTarget and Placement.
        button.Click += (_, _) => menu.IsOpen = true;
        return button;
    }
}

/// <summary>
/// Строка состояния линии: значок и цвет подписи по регистрации линии в движке звонка
/// (на линии, отказ, ожидание, нет движка). По нажатию открывает проверку связи.
/// </summary>
internal sealed class ReadinessRow : HomeBlock
{
    /// <summary>
    /// Kept so Paint can update the accessible name. It stays null until the first Render.
    /// </summary>
    private Button? _row;
    /// <summary>
    /// A single icon instance is reused across renders. Render must therefore detach it from the
    /// previous row before adding it again.
    /// </summary>
    private readonly GarvoraIcon _icon = new() { Margin = new Thickness(0, 0, 12, 0) };

    public ReadinessRow(PhoneShell shell) : base(shell)
    {
        // The engine is looked up at load and unload time rather than at construction. The handler
        // is attached only while the row is in the visual tree.
        Loaded += (_, _) => { if (Shell.Host.Engine is { } engine) engine.Changed += OnLine; };
        Unloaded += (_, _) => { if (Shell.Host.Engine is { } engine) engine.Changed -= OnLine; };
    }

    /// <summary>
    /// Paint is queued on the row's dispatcher instead of running inside the event handler.
    /// </summary>
    private void OnLine() => Dispatcher.BeginInvoke(Paint);

    protected override void Render()
    {
        // PresenceLine is a TextBlock owned by the shell and shared across renders. A WPF element
        // can have only one parent, so it is removed from its old panel first.
        var line = Shell.PresenceLine;
        (line.Parent as Panel)?.Children.Remove(line);
        line.SetResourceReference(TextBlock.StyleProperty, "Garvora.Text.Title");
        line.VerticalAlignment = VerticalAlignment.Center;
        var chevron = new GarvoraIcon { Glyph = HomeKit.ChevronGlyph, Margin = new Thickness(12, 0, 0, 0) };
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var content = new DockPanel();
        DockPanel.SetDock(_icon, Dock.Left);
        DockPanel.SetDock(chevron, Dock.Right);
        (_icon.Parent as Panel)?.Children.Remove(_icon);
        content.Children.Add(_icon);
        content.Children.Add(chevron);
        // The line is added last, so it fills the space between the left icon and the right
        // chevron.
        content.Children.Add(line);
        var row = HomeKit.FlatButton(content, 48);
        row.Margin = new Thickness(-12, 0, -12, 0);
        row.Padding = new Thickness(12, 4, 12, 4);
        row.TestId(PhoneUiElements.Id(PhoneUiElement.HomeCheckConnection));
        AutomationProperties.SetHelpText(row, PhoneStrings.CheckConnection);
        // Clicking opens the connection check page.
        row.Click += (_, _) => CallHelpPage.Open(Shell);
        _row = row;
        var rows = new StackPanel();
        rows.Children.Add(row);
        rows.Children.Add(new TransportFallbackLine(Shell));
        rows.Children.Add(new CloudLineHomeRow(Shell));
        rows.Children.Add(new IntercomHomeRow(Shell));
        rows.Children.Add(new AutoAnswerBadge(Shell));
        Content = rows;
        // Sets the initial icon and colours right away instead of waiting for the first engine
        // change.
        Paint();
    }

    private void Paint()
    {
        // A null state means there is no engine at all.
        var state = Shell.Host.Engine?.Line;
        var line = Shell.PresenceLine;
        if (_row != null)
            AutomationProperties.SetName(_row, line.Text);
        // The cases are checked in order: no engine gives the computer glyph, muted; registered
        // gives ready, brand. Revoked, PIN mismatch or Failed registration give error, danger;
        // anything else gives sync, muted. Registered wins even if a failure flag is also set.
        var tone = state == null ? (HomeKit.ComputerGlyph, "Garvora.Brand.TextMuted.Brush")
            : state.Registered ? (HomeKit.ReadyGlyph, "Garvora.Brand.Brand.Brush")
            : state.Revoked || state.PinMismatch || state.State == SipUaRegistrationState.Failed ? (HomeKit.ErrorGlyph, "Garvora.Brand.Danger.Brush")
            : (HomeKit.SyncGlyph, "Garvora.Brand.TextMuted.Brush");
        _icon.Glyph = tone.Item1;
        _icon.SetResourceReference(TextBlock.ForegroundProperty, tone.Item2);
        // The text turns brand-coloured only when registered. Every other state uses the primary
        // text colour.
        line.SetResourceReference(TextBlock.ForegroundProperty,
            state is { Registered: true } ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.TextPrimary.Brush");
    }

}

/// <summary>
/// Строка внимания «Перезвонить»: число открытых просьб; по нажатию открывает Список перезвонов.
/// Без открытых просьб строки нет.
/// </summary>
internal sealed class CallbacksRow : HomeBlock
{
    public CallbacksRow(PhoneShell shell) : base(shell)
    {
    }

    protected override void Render()
    {
        // Zero or a negative count clears Content, so the row disappears completely.
        var open = HomeRules.OpenCallbacks(Home.Callbacks);
        if (open <= 0)
        {
            Content = null;
            return;
        }
        var count = Kit.Text($"{PhoneStrings.NeedCallBack} · {open}", "Garvora.Text.Title");
        count.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        count.VerticalAlignment = VerticalAlignment.Center;
        var chevron = new GarvoraIcon { Glyph = HomeKit.ChevronGlyph, Margin = new Thickness(12, 0, 0, 0) };
        var content = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        content.Children.Add(chevron);
        content.Children.Add(count);
        var row = HomeKit.FlatButton(content, 56);
        row.Padding = new Thickness(16, 6, 12, 6);
        // The accessible name carries the count as well, for example "NeedCallBack 3", so screen
        // readers hear the number.
        AutomationProperties.SetName(row, $"{PhoneStrings.NeedCallBack} {open}");
        row.Click += (_, _) => CallsPages.Callbacks(Shell);
        // The card gets no padding, so the flat button fills it and the whole card is clickable.
        var card = Kit.Card(row, 0);
        card.Padding = new Thickness(0);
        Content = card;
        row.TestId(PhoneUiElements.Id(PhoneUiElement.HomeCallbacks));
    }
}

/// <summary>
/// Общие вещи табличек и кнопок Главного: плоская кнопка без заливки и рамки и карточка тревоги.
/// </summary>
internal static class HomeKit
{
    /// <summary>Знак перехода к отдельной странице.</summary>
    public const string ChevronGlyph = "\uE76C";

    /// <summary>Знак готовности линии.</summary>
    public const string ReadyGlyph = "\uEC61";

    /// <summary>Знак отказа линии.</summary>
    public const string ErrorGlyph = "\uE783";

    /// <summary>Знак ожидания линии.</summary>
    public const string SyncGlyph = "\uE895";

    /// <summary>Знак компьютера.</summary>
    public const string ComputerGlyph = "\uE977";

    /// <summary>Знак пояснения.</summary>
    public const string InfoGlyph = "\uE946";

    /// <summary>
    /// Кнопка без заливки и рамки с готовым содержимым, растянутая по ширине.
    /// </summary>
    public static Button FlatButton(UIElement content, double minHeight) => new()
    {
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Center,
        MinHeight = minHeight,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
    };

    /// <summary>Карточка тревоги с иконкой слева и крайним действием.</summary>
    public static Border Alert(string glyph, string toneBrush, UIElement body, UIElement? action)
    {
        var icon = new GarvoraIcon { Glyph = glyph, Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(TextBlock.ForegroundProperty, toneBrush);
        var content = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        // The action must be docked right and added before the body. In a DockPanel the last child
        // fills the remaining space, so the body is added last.
        if (action is FrameworkElement actionElement)
        {
            actionElement.VerticalAlignment = VerticalAlignment.Center;
            actionElement.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(actionElement, Dock.Right);
            content.Children.Add(actionElement);
        }
        if (body is FrameworkElement bodyElement)
            bodyElement.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(body);
        var card = Kit.Card(content, 0);
        card.Padding = new Thickness(16, 12, 8, 12);
        // The border uses the same tone resource as the icon, so the card's outline matches the
        // alert level.
        card.SetResourceReference(Border.BorderBrushProperty, toneBrush);
        return card;
    }
}

/// <summary>
/// Карточка «Мои группы»: очереди работника с режимом, состоянием участия и статистикой ожидания.
/// </summary>
internal sealed class QueuesCard : HomeBlock
{
    /// <summary>
    /// When set, both sections are shown regardless of the layout's visibility rules.
    /// </summary>
    private readonly bool _always;

    public QueuesCard(PhoneShell shell, bool always = false) : base(shell)
    {
        _always = always;
    }

    protected override void Render()
    {
        var layout = Shell.View;
        // inMy controls whether member state lines appear; inWork controls the waiting statistics.
        var inMy = _always || layout.Visible(PhoneUiElement.HomeQueueLoad, true, true);
        var inWork = _always || layout.Visible(PhoneUiElement.HomePresenceButtons, true, true);
        var queues = Home.Queues;
        // The card is hidden when both sections are off or when HomeRules says the queues should
        // not be shown.
        if (!(inMy || inWork) || !HomeRules.ShowQueues(queues))
        {
            Content = null;
            return;
        }
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.MyGroups, "Garvora.Text.Title"));
        if (Freshness.Line(Home.QueuesNote) is { } queuesAge)
            panel.Children.Add(queuesAge);
        foreach (var item in queues.Items)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            stack.Children.Add(Kit.Text($"{item.Name} · {item.Extension}", "Garvora.Text.Body"));
            // Only the exact mode "queue" is shown as queue mode. Any other value is treated as
            // ring mode.
            var details = new List<string> { item.Mode == "queue" ? PhoneStrings.WorkModeQueue : PhoneStrings.WorkModeRing };
            // No state line is added when HomeRules.Member returns null for this member.
            if (inMy && HomeRules.Member(item.Member) is { } state)
                details.Add(MemberText(state, item.Member));
            if (inWork && item.Queue is { } queue)
            {
                var statistics = new List<string> { PhoneStrings.WorkQueueWaiting(queue.Waiting) };
                // The longest wait is shown only when someone is waiting and the time is positive.
                // For example, Waiting 3 and LongestWaitSec 95 pass a 95-second TimeSpan to
                // Kit.Duration.
                if (queue.Waiting > 0 && queue.LongestWaitSec > 0)
                    statistics.Add(PhoneStrings.WorkQueueLongest(Kit.Duration(TimeSpan.FromSeconds(queue.LongestWaitSec))));
                statistics.Add(PhoneStrings.WorkQueueReady(queue.Ready, queue.Staffed));
                details.Add(string.Join(" · ", statistics));
            }
            foreach (var text in details)
                stack.Children.Add(Kit.Caption(text));
            panel.Children.Add(stack.TestId($"queue_{item.Extension}"));
        }
        // The test id follows inMy. When both sections are on, the card is tagged as the queue
        // load element.
        Content = Kit.Card(panel, Top).TestId(PhoneUiElements.Id(inMy ? PhoneUiElement.HomeQueueLoad : PhoneUiElement.HomePresenceButtons));
    }

    /// <summary>
    /// Состояние участия строкой; в паузе причина берётся по коду сервера.
    /// </summary>
    private static string MemberText(QueueMemberState state, PhoneQueueMember m) => state switch
    {
        QueueMemberState.Off => PhoneStrings.WorkMemberOff,
        QueueMemberState.Paused => PhoneStrings.WorkMemberPaused(m.PauseReason switch
        {
            "self" => PhoneStrings.WorkPauseSelf,
            "owner" => PhoneStrings.WorkPauseOwner,
            "hours" => PhoneStrings.WorkPauseHours,
            "dnd" => PhoneStrings.WorkPauseDnd,
            _ => PhoneStrings.WorkPresencePaused,
        }),
        QueueMemberState.OffHours => PhoneStrings.WorkMemberOffHours,
        _ => PhoneStrings.WorkMemberActive,
    };
}
