using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Garvora.Auth.UI;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Device;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The Devices section: a row for every phone, PC and browser that serves calls. The rows are built from the
/// extension the Data service already holds (<see cref="MyDevices"/>). The hours row and the disconnect button are real,
/// and disconnecting makes the caller refetch. The row order is keyed on owner and location, so a switch can never reuse
/// the previous company's ordering.</summary>
internal static class DeviceUi
{
    /// <summary>A disconnect in flight. A second press — a fast click, a keyboard activation — must not start another.
    /// The row is <b>kept</b> while this is outstanding; its buttons are disabled instead (<see cref="IsDisconnecting"/>).</summary>
    static readonly HashSet<string> Disconnecting = new(System.StringComparer.Ordinal);

    /// <summary>The <b>Idempotency-Key</b> each connection's <b>retry</b> must carry. Same value means the same action for
    /// the server, so a press repeated because the answer was missed cannot act twice. Dropped once the server has
    /// answered, so the next press is a new request.</summary>
    static readonly Dictionary<string, string> RequestIds = new(System.StringComparer.Ordinal);

    /// <summary>Raised for every change that must reach the Devices page: a disconnect started or finished
    /// (<see cref="DisconnectAsync"/>).</summary>
    public static event System.Action? Changed;

    /// <summary>Whether a press on this device is already running — for the disabled-button state a refreshed list carries.</summary>
    public static bool IsDisconnecting(DeviceRow r) => Disconnecting.Contains(r.ConnectionId);

    /// <summary>The one screen fact about <i>these</i> rows and whether they are loading, lost, failed or stale.</summary>
    /// <param name="Loading">Nothing cached yet, and nothing has failed.</param>
    /// <param name="Stale">A cached page stands while the server cannot be reached — never a fresh list.</param>
    public sealed record DevicesNow(DeviceListView? View, bool Loading, bool AccessLost, bool Failed, bool Stale, long? DataAtMs);

    /// <summary>
    /// The screen state is checked in order: no extension first, then an empty extension, then a
    /// built view.
    /// </summary>
    public static DevicesNow Current(PhoneShell shell, PhoneMyConnections? connections)
    {
        var ext = shell.Data.Extension;
        var note = shell.Data.ExtensionNote;
        if (ext is null)
        {
            // A 403 with no extension cached means access was lost, which is reported apart from a
            // plain failure.
            if (note?.Error is { Status: 403 }) return new(null, false, AccessLost: true, false, false, null);
            // With nothing cached and no failure recorded, the list is still loading; a stale or
            // fresh note without data also counts as loading.
            if (note is null || note.Kind != FreshnessKind.Failed) return new(null, Loading: true, false, false, false, null);
            return new(null, false, false, Failed: true, false, null);
        }
        var ctx = shell.Host.Connector.Account;
        // An extension with neither an inventory nor a number yields an empty state: no view and
        // no flag set.
        if (ext.DeviceInventory is null && string.IsNullOrEmpty(ext.Extension)) return new(null, false, false, false, false, null);
        var stale = note is not null && note.Kind == FreshnessKind.CachedCopy;
        // Keyed on what KEEPS the gens valid — owner + location — not on every identity field.
        var key = ctx?.OwnerId + "|" + ctx?.LocationId;
        // The kept order is reused only when both its gen and its owner|location key match; after
        // Resort or an account switch it is null, and the build chooses a fresh order.
        var order = _shown is { } s && s.Gen == _orderGen && s.Key == key ? s.Ids : null;
        var view = MyDevices.Build(ext, connections, Local(shell), LocalLine(shell), TypeName,
            (type, n) => PhoneStrings.DevicesFallbackNumber(type, n), ctx?.OwnerId, ctx?.LocationId, order);
        // A view without rows leaves the previous kept order in place rather than clearing it.
        if (view.Rows is { } rows) _shown = (_orderGen, key, rows.Select(r => r.ConnectionId).ToList());
        // DataAtMs is set only for a stale page, so a fresh list never shows a data age.
        return new(view, false, false, false, stale, stale ? note!.AtMs : null);
    }

    /// <summary>Drops the kept order, so the next build picks it afresh.</summary>
    public static void Resort() => _orderGen++;

    /// <summary>Bumped by <see cref="Resort"/>; the kept order is tagged with the gen and the location it was built for, so
    /// a switch never shows the previous ordering.</summary>
    static int _orderGen;

    /// <summary>
    /// The ids of the last shown rows, tagged with the gen and the owner|location key they were
    /// built under.
    /// </summary>
    static (int Gen, string Key, IReadOnlyList<string> Ids)? _shown;

    /// <summary>A badge is an accessible name: spoken as its <b>label</b>, not as its diameter.</summary>
    public static string BadgeText(string code) => code switch
    {
        "thisPhone" => PhoneStrings.ThisPhone,
        "thisComputer" => PhoneStrings.DevicesThisComputer,
        "thisExtension" => PhoneStrings.DevicesThisExtension,
        "thisTab" => PhoneStrings.DevicesThisTab,
        _ => PhoneStrings.DevicesThisDevice,
    };

    /// <summary>The icon concept for a kind of device; the caption name is <see cref="TypeName"/>.</summary>
    public static string Concept(DeviceKind k) => k switch
    {
        DeviceKind.Android => "deviceAndroid",
        DeviceKind.Ios => "deviceIos",
        DeviceKind.Desktop => "deviceDesktop",
        DeviceKind.Browser => "deviceBrowser",
        DeviceKind.Extension => "deviceExtension",
        DeviceKind.DeskPhone => "deviceDeskPhone",
        _ => "deviceUnknown",
    };

    /// <summary>Used in the <b>status row</b>, so it stays a plain word.</summary>
    public static string StatusText(DeviceStatus s) => s switch
    {
        DeviceStatus.Online => PhoneStrings.DevicesOnline,
        DeviceStatus.Offline => PhoneStrings.DevicesOffline,
        DeviceStatus.WakeReady => PhoneStrings.DevicesBackground,
        DeviceStatus.Disabled => PhoneStrings.DevicesDisabled,   // paused on purpose — not a fault, so no stop sign
        _ => PhoneStrings.DevicesUnknownState,
    };

    /// <summary>The blocking problem the roster row carries instead of a reason. Titles, not raw codes: a raw tag would
    /// leak — nobody should have to know one to read the screen.</summary>
    public static string ProblemText(string code) =>
        PhoneCheckProblem.Of(code) is { } problem
        && PhoneStrings.Table.Get(problem.TitleKey) is { Length: > 0 } t && t != problem.TitleKey ? t : PhoneStrings.DevicesConnectionProblem;

    /// <summary>Why a device does or does not ring: the plan, the schedule, or a problem.</summary>
    public static string? ReasonText(DeviceRow r) => r.Reason switch
    {
        null => null,
        "notInRingPlan" => PhoneStrings.DevicesOutOfPlan,
        "scheduleClosed" => PhoneStrings.DevicesScheduleClosed,
        "onlyDirect" => PhoneStrings.DevicesRingDirect,
        "onlyGroup" => PhoneStrings.DevicesRingGroup,
        "scheduleOpen" => PhoneStrings.DevicesScheduleOpen,
        { } reason when reason.StartsWith("problem:", System.StringComparison.Ordinal) => ProblemText(reason["problem:".Length..]), // "problem:speakersOff"
        _ => PhoneStrings.DevicesConnectionProblem,
    };

    /// <summary>Why THIS device cannot be disconnected, from the server's <b>reason string</b>.</summary>
    public static string DisconnectReasonText(string? reason) => reason switch
    {
        "extension_session_required" => PhoneStrings.DevicesDisconnectExtension,
        "owner_only" => PhoneStrings.DevicesDisconnectManager,
        "policy" => PhoneStrings.ManagerCanChange,
        _ => PhoneStrings.DevicesActionUnavailable,
    };

    /// <summary>The roster's <i>last</i>-call text, by the device's wall clock. <i>No calls yet</i> only in the details;
    /// a date that could not be formatted leaves the line out.</summary>
    public static string? LastCallText(PhoneInventoryItem it, string? timezone, bool details)
    {
        // The time is computed against the device's zone and the current culture, with now taken
        // at call time.
        var (any, moment, dir) = DeviceTime.LastCall(it, ScheduleRules.Zone(timezone), System.DateTimeOffset.UtcNow, System.Globalization.CultureInfo.CurrentCulture);
        if (!any) return null;
        // A device with no recorded call is silent on the roster and says it has no calls yet only
        // in the details panel.
        if (it.LastCallAt is null) return details ? PhoneStrings.DevicesNoCalls : null;
        if (moment is null) return null;              // a date we could not format: absent, not a placeholder
        var d = PhoneStrings.DevicesLastCall(Day(moment));
        return !details ? d : dir switch              // direction is detail-panel only — not a roster-line word
        {
            "in" => d + " · " + PhoneStrings.DevicesLastCallIncoming,
            "out" => d + " · " + PhoneStrings.DevicesLastCallOutgoing,
            _ => d,                                   // missed/etc: the moment alone
        };
    }

    public static DeviceLocal Local(PhoneShell shell)
    {
        var ctx = shell.Host.Connector.Account;
        // The call flag is true only when an engine exists and holds at least one call; with no
        // engine it is false.
        return new(System.DateTimeOffset.UtcNow, System.Globalization.CultureInfo.CurrentUICulture.Name, ctx?.ConnectionId,
            shell.Host.Connector.DeviceId, shell.Host.Engine?.Calls.Any() == true);
    }

    /// <summary>
    /// With no engine or no line the result is null, which means unknown rather than unregistered.
    /// </summary>
    static bool? LocalLine(PhoneShell shell) => shell.Host.Engine?.Line is { } l ? l.Registered : null;   // SIP register

    public static string TypeName(DeviceKind k) => k switch
    {
        DeviceKind.Android => PhoneStrings.DevicesAndroid,
        DeviceKind.Ios => PhoneStrings.DevicesIos,
        DeviceKind.Desktop => PhoneStrings.DevicesDesktop,
        DeviceKind.Browser => PhoneStrings.DevicesBrowser,
        DeviceKind.Extension => PhoneStrings.DevicesExtension,
        DeviceKind.DeskPhone => PhoneStrings.DevicesDeskPhone,
        _ => PhoneStrings.DevicesUnknownType,
    };

    /// <summary>A moment as a day: the zone's clock time, today, yesterday and tomorrow named, anything else the clock text
    /// alone. The <b>page date</b> is <see cref="Moment(string, string, bool)"/>.</summary>
    public static string Moment(System.DateTimeOffset at, string? timezone) =>
        Day(DeviceTime.Of(at, ScheduleRules.Zone(timezone), System.DateTimeOffset.UtcNow, System.Globalization.CultureInfo.CurrentCulture, false));

    /// <summary>
    /// This yields null when the string cannot be turned into a moment; with pastOnly set, that
    /// choice rests with DeviceTime.Of.
    /// </summary>
    public static string? Moment(string iso, string? timezone, bool pastOnly) =>
        DeviceTime.Of(iso, ScheduleRules.Zone(timezone), System.DateTimeOffset.UtcNow, System.Globalization.CultureInfo.CurrentCulture, pastOnly) is { } t0 ? Day(t0) : null;

    /// <summary>
    /// A null moment becomes an empty string; a day other than today, yesterday or tomorrow shows
    /// only the clock text.
    /// </summary>
    static string Day((DeviceDay Day, string Clock)? m) => m is not { } mm ? "" : mm.Day switch
    {
        DeviceDay.Today => PhoneStrings.DevicesTodayAt(mm.Clock),
        DeviceDay.Yesterday => PhoneStrings.DevicesYesterdayAt(mm.Clock),
        DeviceDay.Tomorrow => PhoneStrings.DevicesTomorrowAt(mm.Clock),
        _ => mm.Clock,
    };

    /// <summary>The accent surface the row brings, pill-shaped. Status is a word that travels; <b>colour is only ever
    /// reinforcement</b>.</summary>
    public static Border BadgeView(string text)
    {
        var b = Kit.Text(text, "Garvora.Text.Caption");
        Kit.Colored(b, "Garvora.Brand.Brand.Brush");
        var border = new Border
        {
            Child = b, CornerRadius = new(6), Padding = new(6, 1, 6, 1), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, rather than a fixed brush, lets the surface follow a theme change.
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return border;
    }

    /// <summary>A loading placeholder: a few translucent bars of the row's shape.</summary>
    public static UIElement Skeleton()
    {
        Border Bar(double w, double h) => new()
        {
            Width = w, Height = h, CornerRadius = new(4), Background = Kit.Gray, Opacity = 0.25,
            Margin = new(0, 3, 0, 3), HorizontalAlignment = HorizontalAlignment.Left,
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Bar(160, 14));
        text.Children.Add(Bar(96, 12));
        // MinHeight 56 keeps the placeholder the same height as a real row, so the list does not
        // jump when data arrives.
        var p = new DockPanel { MinHeight = 56 };              // ≥48dp
        var l = Bar(24, 24);
        l.Margin = new(0, 0, 12, 0);
        DockPanel.SetDock(l, Dock.Left);
        p.Children.Add(l);
        p.Children.Add(text);
        return p;
    }

    /// <summary>
    /// Builds one row: a clickable body, plus edit and disconnect buttons in their own auto-sized
    /// columns.
    /// </summary>
    public static UIElement RowView(PhoneShell shell, DeviceRow r, bool stale, string? timezone = null)
    {
        var dis = IsDisconnecting(r);   // one press at a time — and the buttons say so: disabled, not merely inert
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var head = new DockPanel();
        if (r.Badge is { } b)
        {
            var chip = BadgeView(BadgeText(b));
            DockPanel.SetDock(chip, Dock.Right);
            head.Children.Add(chip);
        }
        var name = Kit.Text(r.Name, "Garvora.Text.Body");
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // MaxHeight 44 allows at most two lines of body text before trimming takes over.
        name.MaxHeight = 44;                               // two lines, so a long name cannot push the row taller
        head.Children.Add(name);
        text.Children.Add(head);

        // colour is only ever a second witness to the word
        var status = Kit.Caption(StatusText(r.Status));
        if (r.Status == DeviceStatus.Online) Kit.Colored(status, "Garvora.Brand.Success.Brush");
        text.Children.Add(status);

        // While a disconnect runs, the disconnecting text replaces the ring reason, and the danger
        // colour is dropped below.
        var reason = dis ? PhoneStrings.DevicesDisconnecting : ReasonText(r);
        if (reason is not null)
        {
            var why = Kit.Caption(reason);
            // Only a blocking reason takes the danger colour; a closed schedule is a warning, and
            // other reasons stay uncoloured.
            if (r.Blocker && !dis) Kit.Colored(why, "Garvora.Brand.Danger.Brush");
            else if (r.Reason == "scheduleClosed") Kit.Colored(why, "Garvora.Brand.Warning.Brush");
            text.Children.Add(why);
        }
        if (MyDevices.PhonesOnAccount(r.Item) is { } n)
            text.Children.Add(Kit.Caption(PhoneStrings.DevicesPhonesOnAccount(n)));
        var last = LastCallText(r.Item, timezone, details: false);
        if (last is not null) text.Children.Add(Kit.Caption(last));

        var icon = new GarvoraIcon { Concept = Concept(r.Kind), FontSize = 20, Width = 24,
                                     Margin = new(0, 0, 12, 0) };
        var row = new DockPanel { Margin = new(0, 6, 0, 6) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);

        // The accessible name lists name, badge, type, status, reason and last call in that order;
        // entries that are null are left out.
        var full = string.Join(", ", new[] { r.Name, r.Badge is { } bd ? BadgeText(bd) : null, TypeName(r.Kind), StatusText(r.Status), reason, last }
            .Where(x => x is not null));

        var target = CallsView.Clickable(row, PhoneUiElements.Id(PhoneUiElement.DevicesRow), full, () => DeviceDetailsDialog.OpenAsync(shell, r));
        AutomationProperties.SetHelpText(target, PhoneStrings.DevicesOpenA11y(r.Name));

        var grid = new Grid { MinHeight = 56 };    // a full ≥48dp target
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(target);
        if (CanEdit(r))
        {
            // Edit and disconnect are disabled on a stale row and while a disconnect is running,
            // so neither acts on data the server may no longer hold.
            var edit = EditButton(r, !stale && !dis, () => EditAsync(shell, r));
            Grid.SetColumn(edit, 1);
            grid.Children.Add(edit.TestId(PhoneUiElements.Id(PhoneUiElement.DevicesEdit)));
        }
        if (r.Disconnect != DeviceIcon.Hidden)
        {
            // every other action on a stale row is disabled: this one only later resolves against the server
            var button = DisconnectButton(r, !stale && !dis, () => DisconnectAsync(shell, r));
            Grid.SetColumn(button, 2);
            grid.Children.Add(button.TestId(PhoneUiElements.Id(PhoneUiElement.DevicesDisconnect)));
        }
        return grid.TestId(PhoneUiElements.Id(PhoneUiElement.DevicesRow));
    }

    /// <summary>Only a row the server marks editable, with a connection to edit, gets the pencil.</summary>
    public static bool CanEdit(DeviceRow r) => r.Edit == DeviceIcon.Shown && r.Connection is not null;

    /// <summary>The pencil: hours and mode on <i>this row's</i> device, and nothing else opens from it.</summary>
    public static Button EditButton(DeviceRow r, bool enabled, System.Action onClick)
        => IconButton(new GarvoraIcon { Concept = "deviceEdit", FontSize = 18 }, PhoneStrings.DevicesEditA11y(r.Name), enabled, onClick);

    /// <summary>The destructive button draws <b>both</b> witnesses: the glyph and the danger colour. This device's own
    /// row is disabled, and says why.</summary>
    public static Button DisconnectButton(DeviceRow r, bool enabled, System.Action onClick)
    {
        var me = r.Disconnect == DeviceIcon.DisabledActiveCall;
        // Say so on the control, not only after the press.
        var label = PhoneStrings.DevicesDisconnectA11y(r.Name) + (me ? ". " + PhoneStrings.DevicesEndCallFirst : "");
        // This device's own disconnect button is always disabled, whatever the caller passes.
        var b = IconButton(DisconnectGlyph(), label, enabled && !me, onClick);
        if (me)
        {
            b.ToolTip = PhoneStrings.DevicesEndCallFirst;
            // Tooltips are not shown on disabled controls by default, and this button is disabled
            // exactly when the hint applies.
            ToolTipService.SetShowOnDisabled(b, true);   // the disabled state is exactly where this hint must still show
        }

        return b;
    }

    static Button IconButton(UIElement glyph, string label, bool enabled, System.Action onClick)
    {
        var b = new Button
        {
            Content = glyph, MinWidth = 48, MinHeight = 48, Width = 48, Height = 48,   // circle = width = height
            VerticalAlignment = VerticalAlignment.Center, ToolTip = label, IsEnabled = enabled,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A broken-link glyph stroked in the danger colour: the end of a line, which is what disconnecting a device
    /// is.</summary>
    public static Path DisconnectGlyph()
    {
        var path = new Path
        {
            Data = Geometry.Parse("M18.84,12.25 L20.56,10.54 L20.54,10.54 C22.457,8.554 22.403,5.39 20.42,3.47 C18.481,1.6 15.409,1.6 13.47,3.47 L11.75,5.18 M5.17,11.75 L3.46,13.46 C1.543,15.446 1.597,18.61 3.58,20.53 C5.519,22.4 8.591,22.4 10.53,20.53 L12.24,18.82 M8,2 L8,5 M2,8 L5,8 M16,19 L16,22 M19,16 L22,16"),
            StrokeThickness = 2, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Stretch = Stretch.Uniform, Width = 18, Height = 18,
        };
        path.SetResourceReference(Shape.StrokeProperty, "Garvora.Brand.Danger.Brush");
        return path;
    }

    /// <summary>Opens this device's hours and mode and saves through the connections the home data holds.</summary>
    public static async Task EditAsync(PhoneShell shell, DeviceRow r)
    {
        var conn = HomeData.For(shell).Connections;
        // Editing needs both this row's connection and the connections the home data holds; if
        // either is missing, nothing opens.
        if (r.Connection is not { } target || conn is null) return;
        await HoursCard.EditAsync(shell, target, conn, r.Name);
    }

    /// <summary>The one disconnect action on a device. This client's own row takes the shell's own disconnect instead.
    /// A row that ended since the list arrived is reported as gone.</summary>
    public static async Task DisconnectAsync(PhoneShell shell, DeviceRow r)
    {
        // This client's own row goes through the shell's own disconnect and skips both the
        // confirmation dialog and the idempotency key.
        if (r.IsThis) { await shell.DisconnectThisAsync(); return; }
        var ctx = shell.Host.Connector.Account;
        // a press with no account, no registered device, or one already in flight is ignored
        if (ctx is not { } a || r.Item.DeviceId is not { } deviceId || IsDisconnecting(r)) return;
        // The number falls back from the extension data to the account's own, then to an empty
        // string, so the dialog text always receives a value.
        var num = shell.Data.Extension?.Extension ?? a.Extension ?? "";
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.DevicesDisconnectTitle(r.Name, num),
            Content = new TextBlock { Text = PhoneStrings.DevicesDisconnectEffect(num, a.LocationName), TextWrapping = TextWrapping.Wrap },
            PrimaryText = PhoneStrings.AppDisconnect, SecondaryText = PhoneStrings.AppCancel,
            ShowSecondary = true, IsDestructive = true,
            // not the generic button tag — a UI test could otherwise confirm <b>every</b> dialog with one answer
            PrimaryTestId = PhoneUiElements.Id(PhoneUiElement.DevicesDisconnectConfirm),
        };
        // The in-flight check is repeated after the dialog, because another press may have started
        // a disconnect while this one waited for confirmation.
        if (await GarvoraDialogs.ShowAsync(shell, dialog) != true || IsDisconnecting(r)) return;  // cancelled, or one already running
        var cid = r.ConnectionId;
        // A key left by an earlier offline attempt is reused, not replaced; a fresh key is minted
        // only when none is outstanding for this connection.
        if (!RequestIds.TryGetValue(cid, out var requestId)) RequestIds[cid] = requestId = PhoneApi.NewRequestId();
        // The entry is added before Changed fires, so the redraw it triggers shows this row's
        // buttons disabled and its reason as disconnecting.
        Disconnecting.Add(cid);
        Changed?.Invoke();
        string? toast;
        try
        {
            // The same requestId is reused on a retry after an offline failure, so the server
            // treats a repeated press as one disconnect and cannot act twice.
            var res = await shell.Host.Api.DeviceDisconnectAsync(a.OwnerId, a.LocationId, deviceId, requestId);
            RequestIds.Remove(cid);
            // A revoke that did not remove the device, on an item that counts toward the limit,
            // warns that the slot is still in use; any other success shows no toast.
            toast = res.AlreadyGone ? PhoneStrings.DevicesGone
                : res.Revoked && !res.Removed && r.Item.CountsTowardLimit ? PhoneStrings.DevicesSlotStillUsed : null;
        }
        catch (PhoneApiException ex)
        {
            // An offline failure keeps the key: the server may have acted without the answer
            // arriving, so the next press must carry the same key.
            if (!ex.Offline) RequestIds.Remove(cid);   // it answered, so that request is decided — the next press is a new act
            // A 404 means the device ended after the list arrived, so it reads as gone rather than
            // as a failed disconnect.
            toast = ex.Status == 404 ? PhoneStrings.DevicesGone : PhoneStrings.DevicesDisconnectFailed;
        }
        finally { Disconnecting.Remove(cid); }
        // the toast is the FIRST thing the press produces, before the refetch
        if (toast is not null) GarvoraToasts.Show(shell, toast);
        // Resort must come before the refetch; otherwise the next build would reuse the kept
        // order, which still lists the disconnected row.
        Resort();   // the refetch must re-pick the order, not reuse it
        await shell.Data.RefreshExtensionAsync();
        Changed?.Invoke();
    }
}
