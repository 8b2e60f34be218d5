using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.LocalSip;
using VelreVan.Ui.P2p;
using VelreVan.Ui.SipMode;
using VelreVan.UiModel;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.Voip.Blf;
using Garvora.Voip.Local;
using FieldGesture = VelreVan.LocalSip.SwipeRules;

namespace VelreVan.Ui;

/// <summary>BLF/Kontakte: Lampen aus Garvora, lokalen SIP-Leitungen und P2P-Geräten mit Filterleiste, Listen- oder
/// Kachelansicht und Zeilenbefehlen (Anrufen, Übernehmen, Blindtransfer, Bearbeiten, Entfernen).
/// <c>Embedded</c> bettet die Ansicht ohne eigenen ScrollViewer ein; <c>Trailing</c> hängt weitere Schaltflächen an.</summary>
public sealed class BlfView : UserControl
{
    public BlfView(PhoneHost host, Func<IReadOnlyList<LampRow>> garvora, bool local,
        Action<StackPage> push, Action<string, string?> dial, BlfBoardOptions? options = null)
    {
        _host = host; _garvora = garvora; _local = local; _push = push; _dial = dial;
        _opt = options ?? new BlfBoardOptions();
        TestIdExtensions.TestId(this, _opt.Embedded ? "contacts_board" : "blf_screen");
        Content = _opt.Embedded ? _root : new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16, 8, 20, 16), Child = _root }
        };
        // Subscriptions are made on Loaded and undone one for one on Unloaded, so a view that
        // leaves and re-enters the tree holds each handler once; WatchPresence(true) is likewise
        // paired with WatchPresence(false) below.
        Loaded += (_, _) =>
        {
            _host.Local.LampsChanged += OnChanged;
            _host.Local.LinesChanged += OnChanged;
            _host.Prefs.GesturesChanged += OnChanged;
            _host.Engine?.Changed += OnChanged;
            _host.Peer.Changed += OnChanged;
            _host.Peer.WatchPresence(true);
            Render();
        };
        Unloaded += (_, _) =>
        {
            _host.Local.LampsChanged -= OnChanged;
            _host.Local.LinesChanged -= OnChanged;
            _host.Prefs.GesturesChanged -= OnChanged;
            _host.Engine?.Changed -= OnChanged;
            _host.Peer.Changed -= OnChanged;
            _host.Peer.WatchPresence(false);
        };
    }

    private readonly PhoneHost _host;
    private readonly Func<IReadOnlyList<LampRow>> _garvora;
    private readonly bool _local;
    private readonly Action<StackPage> _push;
    private readonly Action<string, string?> _dial;
    private readonly BlfBoardOptions _opt;
    private readonly StackPanel _root = new();
    private LampFilter _filter;
    /// <summary>Kachelansicht der Lampen — Listen- und Kachelansicht nebeneinander wählbar, je Kachel eine
    /// Statusleiste. Nur Darstellung, keine Einstellung.</summary>
    private bool _grid;

    /// <summary>
    /// Change events can arrive off the UI thread; BeginInvoke queues the full rebuild on the
    /// dispatcher instead of touching _root from the caller's thread.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(Render));

    public void Render()
    {
        // Every render rebuilds the whole panel, so chip and layout clicks only change _filter or
        // _grid and call Render again.
        _root.Children.Clear();

        var peers = _host.Peer.Rows();
        string q = _opt.Query?.Invoke()?.Trim() ?? "";
        // An empty query keeps every row. Names match case-insensitively in the current culture,
        // targets only by exact ordinal substring. Local line lamps are included only when _local
        // is set.
        var all = _garvora().Concat(_local ? _host.Local.Rows() : []).Concat(peers).Where(r =>
            q.Length == 0 || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || r.Target.Contains(q, StringComparison.Ordinal)).ToList();

        // Parsed as (f != Devices || peers.Count > 0) ? owner choice : false. The Devices chip is
        // hidden while there are no peers; every other chip is shown unless the owner's
        // FilterShown says otherwise.
        bool FilterShown(LampFilter f) =>
            f != LampFilter.Devices || peers.Count > 0 ? _opt.FilterShown?.Invoke(f) ?? true : false;
        // If the selected filter has become hidden, for example after the last peer is removed,
        // fall back to All so the table is not filtered by an invisible chip.
        if (!FilterShown(_filter)) _filter = LampFilter.All;
        var toolbar = new WrapPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BlfFilters));
        string? toolsId = _opt.KindsId;
        // The grouped kinds panel exists only when the owner supplies KindsId and at least the People
        // or Devices chip is visible. All, People and Devices then go into it, and the remaining chips go
        // straight onto the toolbar.
        var tools = toolsId is not null && (FilterShown(LampFilter.People) || FilterShown(LampFilter.Devices))
            ? new StackPanel { Orientation = Orientation.Horizontal }.TestId(toolsId) : null;
        if (tools is not null) toolbar.Children.Add(tools);
        foreach (var f in Enum.GetValues<LampFilter>())
        {
            if (!FilterShown(f)) continue;
            var chip = PhoneChips.Filter(PhoneStrings.Table.Get(LampBoard.FilterKey(f)), _filter == f, FilterId(f), "blf-filter",
                () => { _filter = f; Render(); });
            if (tools is not null && f is LampFilter.All or LampFilter.People or LampFilter.Devices) tools.Children.Add(chip);
            else toolbar.Children.Add(chip);
        }
        _root.Children.Add(toolbar);

        var layout = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) }.TestId("blf_layout");
        layout.Children.Add(PhoneChips.Filter(PhoneStrings.SaBlfList, !_grid, "blf_layout_list", "blf-layout", () => { _grid = false; Render(); }));
        layout.Children.Add(PhoneChips.Filter(PhoneStrings.SaBlfGrid, _grid, "blf_layout_grid", "blf-layout", () => { _grid = true; Render(); }));
        if (_local) layout.Children.Add(Kit.TextButton("＋ " + PhoneStrings.SaLampAdd, "blf_add", () => Edit(null)));
        if (_host.Peer.Enabled) layout.Children.Add(Kit.TextButton("＋ " + PhoneStrings.PpAdd, "p2p-lamps-add", () => _push(new P2pAddDevicePage(_host))));
        if (_opt.Trailing?.Invoke() is { } tail)
            foreach (var t in tail) layout.Children.Add(t);
        _root.Children.Add(layout);

        var visible = LampBoard.Filter(all, _filter);
        var table = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BlfBoard));
        if (peers.Count > 0) table.Children.Add(P2pUi.PeerLampsMarker());
        // The owner's Empty callback gets the query and whether a filter other than All is active.
        // The fallback shows the SIP hint only when local mode has no rows at all, and otherwise
        // shows "nobody found".
        if (visible.Count == 0)
            table.Children.Add(_opt.Empty?.Invoke(q, _filter != LampFilter.All)
                ?? new EmptyState { Title = all.Count == 0 && _local ? PhoneStrings.SaBlfEmptySip : PhoneStrings.NobodyFound });
        else if (_grid)
        {
            var wrap = new WrapPanel();
            foreach (var r in visible) wrap.Children.Add(Tile(r));
            table.Children.Add(wrap);
        }
        else
        {
            var rows = new List<UIElement>();
            foreach (var r in visible) rows.Add(Row(r));
            table.Children.Add(Kit.Group(null, rows));
        }
        _root.Children.Add(table);
    }

    // Test-ID des Leistenfilters. Devices hat eine feste ID; sonst die des Besitzers oder eine aus dem Filternamen.
    private string FilterId(LampFilter f) => f == LampFilter.Devices
        ? "p2p-lamps-filter" : _opt.FilterId?.Invoke(f) ?? "blf_filter_" + f.ToString().ToLowerInvariant();

    /// <summary>Der laufende eigene Vorgang (ID + Leitung). Ohne Gespräch null: Blindtransfer entfällt dann.</summary>
    private (string CallId, string? Line)? OwnCall()
    {
        // Only a call that is currently talking counts as the own call; without one, no blind
        // transfer is offered.
        var c = _host.Engine?.Calls.FirstOrDefault(c => c.IsTalking);
        return c is null ? null : (c.Id, c.LocalLineId);
    }

    /// <summary>Die <see cref="LampBoard.Actions"/> einer Lampe: mit eigenem Vorgang (falls vorhanden) und bei lokalen
    /// Leitungslampen mit deren Pickup-Einstellung.</summary>
    private BlfActions.Result ActionsOf(LampRow r)
    {
        var own = OwnCall();
        // A call without a local line is reported with the line "garvora".
        var claim = own is { } c ? new BlfActions.OwnCall("active", c.Line ?? "garvora") : null;
        // The pickup setting is looked up only for local store lamps; other sources pass null.
        return LampBoard.Actions(r, claim, r.Source == LampSource.Local ? _host.Local.PickupOf(r.LineId) : null);
    }

    /// <summary>Die Zeilenbefehle einer Lampe: Anrufen, ggf. Übernahme, Gruppenübernahme, Transfer sowie je nach
    /// Quelle Bearbeiten und Entfernen.</summary>
    private IReadOnlyList<RowAction> Commands(LampRow r, BlfActions.Result a)
    {
        // The own entry gets no commands, so it has neither swipe actions nor a menu.
        if (r.Me) return []; // eigener Eintrag: kein Anrufen/Bearbeiten/Entfernen
        // "call" is always first. Right swipe and tile click take FirstOrDefault, so they always
        // dial the target.
        var list = new List<RowAction>
        {
            new("call", PhoneStrings.SaActCall, () => _dial(r.Target, r.LineId))
        };
        // Übernahme: über das Pickup-Präfix oder direkt das Ziel.
        if (a.Dial.PickupReplaces is not null || a.Dial.PickupPrefix is not null)
            list.Add(new("pickup", PhoneStrings.SaActPickup,
                () => _dial(a.Dial.PickupPrefix ?? r.Target, r.LineId)));
        // Gruppenübernahme über die Nummer der Gruppe.
        if (a.Dial.PickupGroup is { } group)
            list.Add(new("pickupGroup", PhoneStrings.SaActPickup + " · " + group, () => _dial(group, r.LineId)));
        // The call id is captured when the list is built, so the transfer targets the call that
        // was talking at render time. If the transfer is not offered but marked disabled, a
        // command that only shows the other-PBX toast takes its place.
        if (a.Actions.Contains("transferBlind") && OwnCall() is { } own1)
            list.Add(new("transfer", PhoneStrings.SaActTransferBlind, () => _host.Engine?.TransferBlind(own1.CallId, r.Target)));
        else if (a.Disabled.ContainsKey("transfer"))
            list.Add(new("transferOther", PhoneStrings.SaActTransfer,
                () => GarvoraToasts.Show(this, PhoneStrings.SaTransferOtherPbx)));
        if (r.Source == LampSource.Peer)
        {
            // Peer keys are "peer:" followed by the device hex; the slice drops that prefix.
            string hex = r.Key["peer:".Length..];
            list.Add(new("edit", PhoneStrings.SaActEdit, () => _push(new P2pDevicePage(_host, hex))));
            list.Add(new("remove", PhoneStrings.PpRemoveDevice, () =>
            {
                // The device is looked up at click time; if it is already gone, the click does
                // nothing.
                if (_host.Peer.Device(hex) is { } d) P2pDevicePage.ConfirmRemove(this, _host.Peer, d);
            }));
        }
        else if (r.Source == LampSource.Local)
        {
            list.Add(new("edit", PhoneStrings.SaActEdit, () => Edit(r)));
            list.Add(new("remove", PhoneStrings.SaActRemove, () => _host.Local.RemoveLamp(r.LineId, r.Target)));
        }
        return list;
    }

    // ---------------- Zeile ----------------

    /// <summary>Eine Lampenzeile mit Statuspunkt, Name und Unterzeile; Wischgesten und Kontextmenü aus den
    /// <see cref="Commands"/>. Garvora-Zeilen kann der Besitzer selbst bauen.</summary>
    private UIElement Row(LampRow r)
    {
        string id = PhoneUiElements.Id(PhoneUiElement.BlfSwipeActions) + "-" + r.Key;
        BlfActions.Result actions = ActionsOf(r);
        IReadOnlyList<RowAction> commands = Commands(r, actions);
        GestureSettings g = _host.Prefs.Gestures;
        // The left gesture yields a command id. leftAction below stays null when no command has
        // that id, for example "pickup" on a lamp without pickup.
        string? left = FieldGesture.Action(FieldGesture.ListKind.Lamps, SwipeDir.End, new FieldGesture.Item(
            true, null, null, false, r.State.ToString(),
            commands.Any(c => c.Id == "pickup"), r.Source == LampSource.Local), g, OwnCall() is not null
            && actions.Actions.Contains("transferBlind"));
        // The right gesture only checks whether an action is configured; the command used is
        // always the first one.
        RowAction? right = FieldGesture.Action(FieldGesture.ListKind.Lamps, SwipeDir.Start, new FieldGesture.Item(
            true, null, null, false, null, false, false), g, false) is not null
            ? commands.FirstOrDefault() : null;
        RowAction? leftAction = left is null ? null : commands.FirstOrDefault(c => c.Id == left);
        FrameworkElement content;
        // A custom Garvora row is wrapped without the command list and with the owner flag set.
        if (r.Source == LampSource.Garvora && _opt.GarvoraRow?.Invoke(r, commands) is { } custom)
            return RowActions.Wrap(custom, id, r.Name, right, leftAction, g, null, true);

        string sub = r.Source == LampSource.Peer
            // P2P: Zustand und Erreichbarkeit.
            ? PeerSubtitle(r)
            // Sonst: Zustand, Anrufer beim Klingeln und Name der Leitung.
            : PhoneStrings.Table.Get(LampBoard.LabelKey(r.State)) + (r.State == BlfLamp.State.RINGING && r.Peer is { Length: > 0 } p ? " · " + PhoneStrings.SaLampRingingFrom(p) : "")
              + (r.LineId is { } lid && _host.Local.Store.Find(lid) is { } line ? " · " + line.Title : "");

        // Colour follows the lamp state as mapped in Color.
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = Color(r.State),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = Kit.Row(dot, r.Name,
            r.Source == LampSource.Peer ? sub : r.Target + " · " + sub);
        // These empty elements exist only to carry test IDs for the row's capabilities.
        if (commands.Any(c => c.Id == "pickup"))
            // Marker: Lampe mit Übernahme.
            row.Children.Add(new FrameworkElement().TestId(PhoneUiElements.Id(PhoneUiElement.BlfPickup)));
        // Marker: lokale Leitungslampe.
        if (r.Source == LampSource.Local)
            row.Children.Add(new FrameworkElement().TestId(PhoneUiElements.Id(PhoneUiElement.BlfBoard)));
        // Marker: Blindtransfer möglich.
        if (actions.Actions.Contains("transferBlind"))
            row.Children.Add(new FrameworkElement().TestId(PhoneUiElements.Id(PhoneUiElement.BlfTransfer)));
        content = row;
        return RowActions.Wrap(content, id, r.Name, right, leftAction, g, commands, false);
    }

    /// <summary>Lampenkachel (Kachelansicht): Statusleiste, Name, Zielzeile. Kontextmenü mit den
    /// <see cref="Commands"/>; bei Garvora-Lampen ggf. das Menü des Besitzers.</summary>
    private UIElement Tile(LampRow r)
    {
        BlfActions.Result actions = ActionsOf(r);
        IReadOnlyList<RowAction> commands = Commands(r, actions);
        var card = new StackPanel
        {
            Width = 120, Margin = new Thickness(0, 0, 8, 8),
            Children =
            {
                new Border { Height = 6, Background = Color(r.State), CornerRadius = new CornerRadius(3) },
                Kit.Text(r.Name, "Garvora.Text.Body", top: 6),
                Kit.Caption(r.Source == LampSource.Peer ? PeerSubtitle(r)
                    : r.Target + " · " + PhoneStrings.Table.Get(LampBoard.LabelKey(r.State)))
            }
        };
        var tile = Kit.Card(card, 0);
        // The owner's menu replaces the command context menu; a click still runs the first
        // command.
        if (r.Source == LampSource.Garvora && _opt.GarvoraMenu?.Invoke(r, commands) is { } menu)
        {
            var left = commands.FirstOrDefault();
            var wrapped = RowActions.Wrap(tile, "blf_tile-" + r.Key,
                r.Name, left, null, _host.Prefs.Gestures, null, true);
            wrapped.ContextMenu = menu;
            return wrapped;
        }

        return RowActions.Wrap(tile, "blf_tile-" + r.Key, r.Name,
            commands.FirstOrDefault(), null, _host.Prefs.Gestures, commands, false);
    }

    /// <summary>
    /// Every state not listed here, including idle, is shown in gray.
    /// </summary>
    private static Brush Color(BlfLamp.State s) => s switch
    {
        BlfLamp.State.BUSY => Kit.Green,
        BlfLamp.State.RINGING => Kit.Amber,
        BlfLamp.State.OFFLINE or BlfLamp.State.UNSUPPORTED or BlfLamp.State.FORBIDDEN => Kit.Red,
        _ => Kit.Gray
    };

    private void Edit(LampRow? row) => _push(new LampEditPage(_host, row));

    /// <summary>Die Unterzeile einer Peer-Lampe: Zustand und, falls bekannt, Erreichbarkeit.</summary>
    private static string PeerSubtitle(LampRow r) =>
        PhoneStrings.Table.Get(LampBoard.LabelKey(r.State)) + (P2pUi.ReachText(r.Peer) is { } t ? " · " + t : "");
}
