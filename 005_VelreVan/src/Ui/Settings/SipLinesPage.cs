/*
 * Builds the list of local SIP lines from Local.States plus the store's unreadable entries and
 * rebuilds it whenever the hub raises LinesChanged. Each line row opens that line for editing and
 * carries a context menu to make it the default or to delete it. A separate button wipes all local
 * lines and secrets after confirmation. SipLineText turns a line's state into the text used both
 * here and in the line card.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using VelreVan.Calls;
using VelreVan.LocalSip;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Local;

namespace VelreVan.Ui.Settings;

/// <summary>
/// «SIP-линии»: список локальных линий из <see cref="LocalSipHub"/> с их состоянием,
/// добавление, выбор линии по умолчанию, удаление одной линии и очистка всех.
/// </summary>
public sealed class SipLinesPage(PhoneHost host, Action? wiped = null)
    : PhonePage(host, PhoneScreen.SipLines, PhoneUiElements.Id(PhoneUiElement.SettingsSipLines))
{
    /// <summary>
    /// Called only after a confirmed wipe has finished; null means no one else is told.
    /// </summary>
    private readonly Action? _wiped = wiped;
    private LocalSipHub Local => Host.Local;

    /// <summary>
    /// Attach and Detach must stay paired, or the hub keeps calling Render on a page that has left
    /// the stack.
    /// </summary>
    protected override void Attach() => Local.LinesChanged += OnChanged;
    protected override void Detach() => Local.LinesChanged -= OnChanged;
    /// <summary>
    /// Render is queued on the page's Dispatcher rather than called directly, so it runs on the UI
    /// thread whichever thread raised LinesChanged.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(Render), []);

    /// <summary>Плюс добавления — в шапке.</summary>
    public override System.Action? HeaderAction(PhoneScreenAction a)
        => a.Action switch { "add" => Add, _ => null };

    /// <summary>
    /// Opens SipAccountPage with no line, unlike a row tap, which passes the existing line.
    /// </summary>
    private void Add() => Stack?.Push(new SipAccountPage(Host));

    protected override void Render()
    {
        // Every render starts from an empty Body, so repeated LinesChanged events never duplicate
        // rows.
        Body.Children.Clear();
        if (!Local.Store.Secrets.Persistent)
        {
            // Секреты хранятся только в памяти — предупреждение.
            Body.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.WinSaSecretMemoryOnly, 12), "Garvora.Brand.Warning.Brush")
                .TestId(PhoneUiElements.Id(PhoneUiElement.GlobalSipSecretMemoryOnly)));
        }

        // Both collections are read once, so the empty check, the rows and the wipe condition all
        // see the same snapshot.
        var states = Local.States; var unreadable = Local.Store.Unreadable;
        var linesHost = new StackPanel().TestId("sa_lines_list");
        // The empty state appears only when both lists are empty; unreadable files alone still
        // produce a list.
        if (states.Count == 0 && unreadable.Count == 0)
        {
            linesHost.Children.Add(new EmptyState { Title = PhoneStrings.SaLinesEmpty });
            linesHost.Children.Add(Kit.Button(PhoneStrings.SaLinesAdd, primary: true,
                testId: "sa_lines_add_empty", onClick: Add));
        }
        else
        {
            // Only the first state is marked as default; with three lines, only lines two and
            // three get the "make default" item.
            List<UIElement> rows = []; var first = true;
            foreach (var s in states) { rows.Add(LineRow(s, first)); first = false; }
            foreach (var line in unreadable)
                rows.Add(Kit.InfoRow(line.File, line.Reason));
            linesHost.Children.Add(Kit.Group(null, rows));
        }
        Body.Children.Add(linesHost);
        Body.Children.Add(Kit.Caption(PhoneStrings.SaLinesLocalNote, 12).TestId("sa_lines_note"));

        // Same condition as the non-empty branch above: wiping is offered only when there is
        // something to wipe.
        if (states.Count > 0 || unreadable.Count > 0)
        {
            // «Удалить все локальные линии и секреты» — только после подтверждения.
            var wipe = Kit.TextButton(PhoneStrings.SaWipeLocal, PhoneUiElements.Id(PhoneUiElement.SettingsWipeLocal), async () =>
            {
                // A cancelled dialog returns before anything is touched.
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this,
                        PhoneStrings.SaWipeLocal, PhoneStrings.SaWipeLocalConfirm, PhoneStrings.SaWipeLocal))
                    return;
                // Order: wipe, then the toast, then the owner's callback.
                Local.WipeAll();
                GarvoraToasts.Show(this, PhoneStrings.SaWipeLocalDone);
                _wiped?.Invoke();
            });
            wipe.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            Body.Children.Add(wipe.With(b => b.Margin = new Thickness(0, 16, 0, 0)));
            Body.Children.Add(Kit.Caption(PhoneStrings.SaWipeLocalHint));
        }
    }

    private UIElement LineRow(LocalLineView s, bool isDefault)
    {
        var line = s.Line;
        var status = SipLineText.State(s);
        // Registrar wins when non-empty, otherwise Domain is shown; the transport is upper-cased,
        // so "tls" shows as "TLS".
        var server = PhoneStrings.SaLineServer(line.Transport.ToUpperInvariant(),
            line.Registrar.Length > 0 ? line.Registrar : line.Domain);
        // The test id drops the "local:" prefix and keeps eight characters: "local:1a2b3c4d5e"
        // gives "sa_line_1a2b3c4d".
        var row = Kit.NavRow(line.Title, server + " · " + status + (isDefault ? " · " + PhoneStrings.SaLineDefault : ""),
            "sa_line_" + line.Id["local:".Length..][..8], () =>
            {
                Stack?.Push(new SipAccountPage(Host, line));
            });
        var menu = new ContextMenu();
        if (!isDefault)
        {
            var def = new MenuItem { Header = PhoneStrings.SaLineMakeDefault };
            def.Click += (_, _) => Local.Store.MakeDefault(line.Id);
            menu.Items.Add(def);
        }
        var del = new MenuItem { Header = PhoneStrings.SaDeleteLine };
        // Deletion happens only if the irreversible-action dialog is confirmed.
        del.Click += async (_, _) =>
        {
            if (await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.SaDeleteLine,
                    PhoneStrings.SaDeleteLineConfirm(line.Title), PhoneStrings.SaDeleteLine))
                Local.DeleteLine(line.Id);
        };
        menu.Items.Add(del);
        row.ContextMenu = menu;
        return row;
    }

}

/// <summary>
/// For Failed, State shows the numeric code when present, otherwise the reason, otherwise "—";
/// every other status is looked up by LabelKey. Count returns the bare state for one line, and
/// otherwise "Title: state" pairs joined with "; ".
/// </summary>
internal static class SipLineText
{
    /// <summary>Состояние линии человеческим текстом — один источник и для строки списка, и для карточки.</summary>
    public static string State(VelreVan.Calls.LocalLineView s) => s.Status switch
    {
        LocalLineStatus.Failed => s.Code is { } c ? PhoneStrings.SaLineFailed(c.ToString(
            System.Globalization.CultureInfo.InvariantCulture)) : PhoneStrings.SaLineFailed(s.Reason ?? "—"),
        _ => PhoneStrings.Table.Get(s.LabelKey),
    };

    /// <summary>«Зарегистрирована» / «1 · Х; 2 · Y» — сколько линий и в каком состоянии.</summary>
    public static string Count(IReadOnlyList<VelreVan.Calls.LocalLineView> states)
        => states.Count == 1 ? State(states[0])
           : string.Join("; ", states.Select(s => s.Line.Title + ": " + State(s)));

}

/// <summary>Настройка элемента на месте: вызывает действие и возвращает тот же объект.</summary>
internal static class WithExtensions
{
    /// <summary>
    /// Runs f on x and returns x itself, so a control can be configured inside an expression.
    /// </summary>
    public static T With<T>(this T x, Action<T> f) { f(x); return x; }
}
