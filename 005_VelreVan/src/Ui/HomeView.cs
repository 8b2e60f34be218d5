/*
 * Builds the home screen as a scrollable column of blocks taken from the layout for
 * PhoneScreen.Home. While the view is loaded, every data change or MWI event rebuilds all blocks
 * from scratch. HomeView maps each layout TestId to a control, inserts the tel-links hint once
 * when the layout does not place it, appends a load-error caption, and then may ask about the
 * first stale availability intent. HomeColumn stacks the blocks with a fixed gap that zero-height
 * blocks do not take. HomeTiles lays tiles out in one row or in one column, depending on width.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.Ui.SelfServe;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip; // SipUaEvent.Mwi — событие MWI

namespace VelreVan.Ui;

/// <summary>Стартовый экран: первое, что пользователь видит после входа.</summary>
public sealed class HomeView : UserControl, IScreenHeader
{
    readonly PhoneShell _shell;
    public PhoneScreen Screen => PhoneScreen.Home;
    /// <summary>
    /// Only the "settings" header action is handled; every other action returns null.
    /// </summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action == "settings" ? _shell.OpenSettings : null;

    public HomeView(PhoneShell shell)
    {
        _shell = shell;
        _body = new HomeColumn();
        Content = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border
            {
                MaxWidth = PhonePage.MaxBodyWidth,
                Padding = new Thickness(16, 4, 20, 24),
                Child = _body
            }
        }.TestId("home_scroll");

        // Subscriptions live only between Loaded and Unloaded, so a view removed from the tree
        // stops rendering. Render runs once on load to fill the column.
        Loaded += (_, _) =>
        {
            shell.Data.Changed += Render;
            // Новое событие MWI просит экран перерисовать лампочку почты.
            _mwiEngine = shell.Host.Engine;
            if (_mwiEngine is not null) _mwiEngine.MwiChanged += OnMwi;
            Render();
        };
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= Render;
            // The engine captured at load is the one unsubscribed here, even if Host.Engine has
            // changed since.
            if (_mwiEngine is not null) _mwiEngine.MwiChanged -= OnMwi;
            _mwiEngine = null;
        };
    }

    readonly HomeColumn _body;
    VelreVan.Calls.PhoneEngine? _mwiEngine;

    void Render()
    {
        // Every render discards all block controls and builds them again.
        _body.Children.Clear();
        var blocks = VelreVan.UiModel.PhoneScreens.Blocks(Screen).ToList();
        // True only when the layout has no hint block of its own; the hint is then inserted after
        // the first block that HintAfter accepts, and the flag is cleared so it cannot appear
        // twice.
        var branches = blocks.All(b => b.TestId != "home.telLinksHint");
        foreach (var item in blocks)
        {
            // Blocks that map to null add nothing.
            if (Block(item) is { } e) _body.Children.Add(e);
            // Подсказка, которой нет в раскладке, встаёт после своего блока — один раз.
            if (branches && TelLinksUi.HintAfter(item.TestId))
            {
                branches = false;
                if (TelLinksUi.HintCard(_shell, Render) is { } hint) _body.Children.Add(hint);
            }
        }
        // Провал бэкенда прячет секции витрины — без надписи пустой экран читался бы как «всё спокойно».
        if (_shell.Data.LastError is { } err)
            _body.Children.Add(Kit.Caption($"{PhoneStrings.LoadFailed} · {err}"));
        // These run after the column is built, on every render.
        AiConsentUi.PromptIfNeeded(_shell);
        AskStale(_shell.Data.WaitingOutsideRow());
    }

    /// <summary>
    /// Maps a layout TestId to a fresh control. "home.signin", "home.dnd" and unknown ids yield
    /// null, so they add no element.
    /// </summary>
    UIElement? Block(PhoneScreenItem b) => b.TestId switch
    {
        "home.signin" => null,
        "pending_actions" => Freshness.PendingBanner(_shell),
        "global.connectionProblem" => new ProblemBanner(_shell),
        "global.ringPlanBanner" => new RingPlanBanner(_shell),
        "home.identity" => new StatusHeader(_shell),
        "home.checkConnection" => new ReadinessRow(_shell),
        "home.presenceButtons" or "home.away" => PresenceButtonsRow.Build(_shell, Act),
        "home.dnd" => null,
        "home.telLinksHint" => TelLinksUi.HintCard(_shell, Render),
        "home.voicemail" => VoicemailCard(),
        "home.ringingNow" => new RingingNowStrip(_shell),
        "home_task_offers" => new TaskStack(_shell),
        "home.callbacks" => new CallbacksRow(_shell),
        "task_new" => TaskStack.NewTaskButton(_shell),
        "remind-pending" => RemindLaterUi.PendingHost(_shell),
        "home.favorites" => FavoritesCard(),
        "home_pbx" => new PbxHomeSection(_shell).TestId("home_pbx"),
        "home.groups" => new QueuesCard(_shell, false) { Top = 0 },
        "home.hours" => new HoursCard(_shell, false, true) { Top = 0 },
        "home.devices" => new DevicesCard(_shell, false) { Top = 0 },
        _ => null
    };

    /// <summary>
    /// Queues Render on the view's dispatcher, so it runs on the UI thread whatever thread raises
    /// the event.
    /// </summary>
    void OnMwi(Garvora.Voip.SipUaEvent.Mwi _) => Dispatcher.BeginInvoke(() => Render());

    /// <summary>Карточка новых голосовых сообщений с кнопкой «прослушать».</summary>
    UIElement? VoicemailCard()
    {
        // No card at all when NewCount gives no value.
        if (VelreVan.Api.PaVoicemail.NewCount(_shell.Host.Engine?.LastMwi) is not { } count) return null;
        var listen = Kit.TextButton(PhoneStrings.AppVoicemailListen, "home.voicemail.listen", () => _shell.Dial("*5"));
        // With no engine, Calls.Count > 0 compares a null int and gives false, so CanListen
        // receives false.
        listen.IsEnabled = VelreVan.Api.PaVoicemail.CanListen(_shell.Host.Engine?.Calls.Count > 0);
        var row = new DockPanel();
        DockPanel.SetDock(listen, Dock.Right);
        row.Children.Add(listen);
        var text = Kit.Text(PhoneStrings.AppVoicemailNew(count), "Garvora.Text.Body");
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        var card = Kit.Card(row);
        card.Padding = new Thickness(16, 6, 8, 6);
        return card.TestId("home.voicemail");
    }

    // Избранные коллеги с кнопкой выбора в заголовке.
    UIElement? FavoritesCard()
    {
        if (!_shell.View.Visible(PhoneUiElement.HomeFavorites)) return null;
        // The number of favourites shown is capped by the Limit of the HomeFavorites view setting.
        var all = ColleagueOrderUi.Favorites(_shell, _shell.View.Setting(PhoneUiElement.HomeFavorites).Limit);
        var col = new StackPanel();
        var header = new DockPanel();
        // The picker gets Render as its callback, so the card is rebuilt after a choice.
        var pick = Kit.TextButton(PhoneStrings.ChooseColleagues, "choose_colleagues", () => _ = ColleagueOrderUi.OpenPickerAsync(_shell, Render));
        DockPanel.SetDock(pick, Dock.Right);
        header.Children.Add(pick);
        var title = Kit.Text(PhoneStrings.Favorites, "Garvora.Text.Title");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        col.Children.Add(header);
        // An empty favourites list still shows the header and the picker button, plus a hint.
        if (all.Count == 0) col.Children.Add(Kit.Text(PhoneStrings.AddColleaguesHint, "Garvora.Text.Body", 4));
        foreach (var d in all)
            col.Children.Add(ColleagueRow.Build(_shell, d));
        var group = Ui.Tasks.TaskGroup.Of(col, PhoneUiElements.Id(PhoneUiElement.HomeFavorites), PhoneStrings.Favorites);
        group.SetResourceReference(StyleProperty, "Garvora.Card");
        group.Padding = new Thickness(16, 8, 8, 12);
        return group;
    }

    // Один запрос за раз: витрина может обновиться несколько раз, пока диалог открыт.
    bool _asking;

    // Спрашивает о первом ожидающем подтверждения намерении.
    void AskStale(IReadOnlyList<AvailabilityIntent> waiting)
    {
        // Only the first intent that needs confirmation is asked about; later ones wait for a
        // later render after the flag resets.
        if (_asking || waiting.FirstOrDefault(w => w.NeedsConfirm) is not { } stale) return;
        // The flag is set before dispatching, so renders that happen before the dialog opens do
        // not queue a second one.
        _asking = true;
        _ = Dispatcher.BeginInvoke(async () =>
        {
            try { await Freshness.AskStaleAsync(_shell, stale); }
            finally { _asking = false; }
        });
    }

    // Одно место для всех кнопок состояния: отказ — сказать, и в любом случае перерисовать.
    async Task Act(Func<Task> action)
    {
        // Errors of either type become a toast. The finally block renders after success and after
        // failure alike, so the buttons reflect the latest data.
        try { await action(); }
        catch (PhoneApiException e)
        {
            GarvoraToasts.Show(this,
                e.Offline ? PhoneStrings.NoInternet
                : e.Code == "dnd_unsupported" ? PhoneStrings.DndUnavailable : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status));
        }
        catch (VelreVan.Offline.PaOpException e)
        {
            GarvoraToasts.Show(this, CallFeaturesHub.T(PhoneText.Of(e.Result.StringKey ?? nameof(PhoneStrings.PaReasonNeedsPbx))));
        }
        finally { Render(); }
    }
}

/// <summary>Колонка главного: блоки стоят друг под другом с зазором; пустые (нулевой высоты) зазора не занимают.</summary>
sealed class HomeColumn : Panel
{
    /// <summary>Воздух между банками главного; каждый свой отступ — в Kit.Card.</summary>
    public const double Gap = 12;

    protected override Size MeasureOverride(Size available)
    {
        // first means a non-empty child has already been counted. The gap goes before every
        // non-empty child except the first one.
        double h = 0, w = 0;
        var first = false;
        foreach (UIElement child in InternalChildren)
        {
            // Children get the full width and unlimited height, so each reports its natural
            // height.
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            if (child.DesiredSize.Height <= 0) continue; // пустой блок воздуха не требует
            // Example: children of height 40, 0 and 30 give 40 + 12 + 30 = 82.
            h += (first ? Gap : 0) + child.DesiredSize.Height;
            w = Math.Max(w, child.DesiredSize.Width);
            first = true;
        }
        // With unbounded width the column is as wide as its widest child; otherwise it takes all
        // available width.
        return new Size(double.IsInfinity(available.Width) ? w : available.Width, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        var first = false;
        foreach (UIElement child in InternalChildren)
        {
            // Empty children still get an arrange pass, at the current y with zero height.
            if (child.DesiredSize.Height <= 0) { child.Arrange(new Rect(0, y, final.Width, 0)); continue; }
            if (first) y += Gap;
            // Every child is stretched to the full final width.
            child.Arrange(new Rect(0, y, final.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
            first = true;
        }
        return final;
    }
}

/// <summary>Банки в ряд; на узком окне — друг под другом.</summary>
sealed class HomeTiles : UniformGrid
{
    /// <summary>Ниже этой ширины банки встают друг под другом.</summary>
    public const double StackBelow = 320;

    /// <summary>
    /// When true, the tiles are always stacked, whatever the width.
    /// </summary>
    readonly bool _larger;
    readonly double _stackBelow;
    /// <summary>
    /// Null until the first Relayout, so the first call always applies columns and margins; after
    /// that, only a change of mode does any work.
    /// </summary>
    bool? _stacked;

    public HomeTiles(bool larger, params UIElement[] tiles) : this(larger, StackBelow, tiles) { }
    public HomeTiles(bool larger, double stackBelow, params UIElement[] tiles)
    {
        _larger = larger;
        _stackBelow = stackBelow;
        foreach (var t in tiles) Children.Add(t);
        // Starting with infinite width puts the tiles in a row unless larger is set; the first
        // SizeChanged then corrects the mode.
        Relayout(double.PositiveInfinity);
        SizeChanged += (_, e) => Relayout(e.NewSize.Width);
    }

    void Relayout(double width)
    {
        // Example: at width 300, which is below 320, the tiles stack into one column.
        var stacked = _larger || width < _stackBelow;
        if (_stacked == stacked) return;
        _stacked = stacked;
        // Stacked tiles get an 8 top margin except the first. Tiles in a row get 4 on each inner
        // side, so neighbours sit 8 apart and the outer edges stay flush.
        Columns = stacked ? 1 : Children.Count;
        for (var i = 0; i < Children.Count; i++)
            if (Children[i] is FrameworkElement f) f.Margin = stacked
                ? new Thickness(0, i == 0 ? 0 : 8, 0, 0)
                : new Thickness(i == 0 ? 0 : 4, 0, i == Children.Count - 1 ? 0 : 4, 0);
    }
}
