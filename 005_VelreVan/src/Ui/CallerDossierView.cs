using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The caller's dossier for one number (<see cref="CallerDossier"/>): what asks for action now,
/// the recent calls and the history, each row of a call opening that call. With
/// <c>showHeader</c> the name and number come first (the number opens its card); with
/// <c>showBar</c> the dossier bar's actions for the call follow (<see cref="DossierBar"/>).
/// The sections fill in when the caller card arrives.
/// </summary>
public sealed class CallerDossierView : StackPanel
{
    private readonly IncomingCallerHub _hub;
    private readonly string _number;
    private readonly string? _name;
    private readonly DossierHandlers _handlers;
    private readonly DossierBarInput _bar;
    private readonly bool _showBar;
    private readonly bool _showHeader;

    public CallerDossierView(IncomingCallerHub hub, string number, string? name, PhoneCallView call,
        DossierHandlers handlers, DossierBarInput bar, bool showBar, bool showHeader)
    {
        _hub = hub;
        _number = number;
        // With no name given, the call's name is used.
        _name = name ?? call.Name;
        _handlers = handlers;
        _bar = bar;
        _showBar = showBar;
        _showHeader = showHeader;
        this.TestId("caller_dossier");
        Render();
        // The view subscribes only while it is in the tree, so the hub holds no reference to it
        // after Unloaded. Loading it again subscribes again.
        Loaded += (_, _) => hub.CardArrived += OnCard;
        Unloaded += (_, _) => hub.CardArrived -= OnCard;
        // The load is not awaited; Render has already shown the loading state.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A card that is already held was drawn by the constructor's Render.
        if (_hub.Peek(_number) is not null) return;
        if (await _hub.CardFor(_number) is not null) Render();
    }

    private void OnCard(string number)
    {
        // Cards for other numbers are ignored. Render changes Children, so it is queued on the
        // view's dispatcher.
        if (number == _number) Dispatcher.BeginInvoke(Render);
    }

    private void Render()
    {
        // Render may run several times, so the view is rebuilt from scratch each time.
        Children.Clear();
        if (_showHeader)
        {
            Children.Add(Kit.Text(_name ?? _number, "Garvora.Text.Section"));
            Children.Add(Kit.TextButton(_number, "dossier_number", _handlers.NumberCard));
        }
        var (texts, terms) = _hub.Words();
        var content = CallerDossier.Build(_hub.Peek(_number), texts, terms, DeviceTimeZone.IanaId(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (!content.Loaded)
        {
            Children.Add(Kit.Caption(PhoneStrings.WorkLoading, 4));
        }
        else
        {
            // The Now section is always shown and comes first, so it gets the smaller top margin
            // (4 instead of 12).
            Section(PhoneStrings.IncDosNow, content.Now, PhoneStrings.IncDosNowEmpty, true);
            if (content.ShowRecent) Section(PhoneStrings.IncDosRecent, content.Recent, PhoneStrings.IncDosRecentEmpty, false);
            if (content.ShowHistory) Section(PhoneStrings.IncDosHistory, content.History, PhoneStrings.IncDosHistoryEmpty, false);
            if (content.BusinessId is { } business)
                Children.Add(Kit.TextButton(PhoneStrings.IncDosOpenBusiness, "dossier_business", () => _handlers.Business(business)));
        }
        Children.Add(Kit.TextButton(PhoneStrings.AllCallsWithNumber, "dossier_all_calls", _handlers.AllCalls));
        if (_showBar) Bar();
    }

    private void Section(string title, IReadOnlyList<DossierRow> rows, string empty, bool first)
    {
        Children.Add(Kit.Label(title, first ? 4 : 12));
        if (rows.Count == 0)
        {
            Children.Add(Kit.Caption(empty, 2));
            return;
        }
        foreach (var row in rows)
        {
            // Empty parts are left out: "A", "" and "C" give "A · C".
            var text = string.Join(" · ", new[] { row.Text, row.Second, row.Third }.Where(s => !string.IsNullOrEmpty(s)));
            // Only rows tied to a call are clickable; the rest are plain captions.
            FrameworkElement cell = row.CallId is { } callId
                ? Kit.TextButton(text, row.Id, () => _handlers.OpenCall(callId))
                : Kit.Caption(text, 2).TestId(row.Id);
            Children.Add(cell);
        }
    }

    private void Bar()
    {
        var state = DossierBar.Of(_bar);
        var actions = new WrapPanel().TestId("dossier_bar");
        // Actions with no handler in ActionOf get no button.
        foreach (var a in state.Actions)
            if (ActionOf(a) is { } run)
                actions.Children.Add(Kit.TextButton(PhoneStrings.Table.Get(DossierBar.ResxKey(a)), a, run));
        Children.Add(actions);
    }

    /// <summary>
    /// Unknown action ids map to null.
    /// </summary>
    private Action? ActionOf(string action) => action switch
    {
        "call_answer" => _handlers.Answer,
        "call_decline" => _handlers.Decline,
        "call_deflect" => _handlers.Deflect,
        "dossier_bar_speaker" => _handlers.Audio,
        "dossier_bar_end" => _handlers.End,
        "dossier_bar_back" => _handlers.Close,
        "dossier_bar_call_back" => _handlers.CallBack,
        "dossier_bar_task" => _handlers.TaskCallBack,
        _ => null,
    };
}
