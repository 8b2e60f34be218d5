/*
 * Shows the desk phones bound to the current user at one location, the recent dial-bind journal,
 * and per-extension controls for the bind PIN. Attach subscribes to claim events and loads; each
 * load, detach or PIN save sets a busy or error field, then calls Render, which rebuilds the whole
 * Body from those fields and the cached _data. Every API call needs the (user, location) pair from
 * Place, which is resolved again on each call. Detach and PIN save patch _data locally and show a
 * toast, and detach then reloads from the server. _detaching and _savingPin let only one such
 * action run at a time.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.DeskPhones;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.UI.Widgets;

namespace VelreVan.Ui.Settings;

/// <summary>Карточка «Мои телефоны».</summary>
public sealed class MyDeskPhonesPage : PhonePage
{
    /// <summary>
    /// Explicit owner and location; when null, Place falls back to the account and then to the
    /// lines list.
    /// </summary>
    private readonly string? _ownerId;
    private readonly string? _locationId;
    /// <summary>На чём подсветить место прихода claim-а (снимается при отвязке).</summary>
    private string? _highlight;
    /// <summary>
    /// Last successful load; a failed reload leaves it in place, so old data stays on screen.
    /// </summary>
    private MyDeskPhones? _data;
    private Exception? _error;
    private bool _loading;
    /// <summary>
    /// PhoneId being detached; while set, every detach button in the phone list is disabled and
    /// ConfirmDetachAsync returns at once.
    /// </summary>
    private string? _detaching;
    /// <summary>
    /// OperatorId whose PIN is being saved; while set, all PIN edit and clear buttons are disabled.
    /// </summary>
    private string? _savingPin;

    public MyDeskPhonesPage(
        PhoneShell shell,
        string? ownerId = null,
        string? locationId = null,
        string? highlight = null
    )
        : base(shell, PhoneScreen.MyDeskPhones, "my_desk_phones_screen")
    {
        _ownerId = ownerId;
        _locationId = locationId;
        _highlight = highlight;
    }

    /// <summary>
    /// Only the "refresh" header action is handled; any other action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "refresh" ? () => LoadAsync() : null;

    protected override void Attach()
    {
        // Unsubscribing first keeps a repeated Attach from adding a second handler, which would
        // load twice per claim.
        Host.Claims.Claimed -= OnClaimed;
        Host.Claims.Claimed += OnClaimed;
        LoadAsync();
    }

    protected override void Detach() => Host.Claims.Claimed -= OnClaimed;

    private void OnClaimed(FreePhoneClaimed claimed)
    {
        // Страницу обновляем при любом claim-е, чтобы аппарат был виден сразу.
        LoadAsync();
    }

    /// <summary>(userId, locationId) для REST; оба не null.</summary>
    private (string UserId, string LocationId)? Place()
    {
        // Location: the explicit one, else the account's. User: the explicit owner, else the
        // account's owner if the account is at that location, else the owner of the first line at
        // that location. Example: no arguments and an account at "L1" gives (account owner, "L1");
        // an explicit location "L2" that differs from the account's takes the owner of the first
        // line at "L2".
        var me = Host.Connector.Account;
        var loc = _locationId ?? me?.LocationId;
        var user =
            _ownerId
            ?? (me is not null && me.LocationId == loc ? me.OwnerId : null)
            ?? Host.Connector.Lines.FirstOrDefault(l => l.LocationId == loc)?.OwnerId;
        // Either part missing gives null, and callers then do nothing or show an error.
        return loc is not null && user is not null ? (user, loc) : null;
    }

    private async Task LoadAsync()
    {
        // With no place, a local 404 "no_extension" error is shown; _loading is never set, so no
        // spinner appears.
        if (Place() is not var (user, loc))
        {
            _error = new PhoneApiException(404, "no_extension", "no place", null);
            Render();
            return;
        }
        // The spinner is drawn above any existing data, because Render still draws d while
        // loading.
        _loading = true;
        Render();
        try
        {
            _data = await Host.Api.MyDeskPhonesAsync(user, loc);
            _error = null;
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("deskphones", $"«Мои телефоны»: {e.Status} {e.Code}");
            // _data is not cleared here, so the error text only appears when no data was ever
            // loaded (see Render).
            _error = e;
        }
        _loading = false;
        Render();
    }

    protected override void Render()
    {
        // Everything is rebuilt on each render; no element is reused between renders.
        Body.Children.Clear();
        if (_loading)
        {
            Body.Children.Add(
                new ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 4,
                    Margin = new Thickness(0, 0, 0, 8),
                }
            );
        }
        var d = _data;
        // The order of sections comes from the screen's block list; a block whose TestId has no
        // case here adds nothing.
        foreach (var block in PhoneScreens.Blocks(PhoneScreen.MyDeskPhones))
        {
            switch (block.TestId)
            {
                case "dph_intro":
                    Body.Children.Add(Kit.Caption(PhoneStrings.DphIntro).TestId("dph_intro"));
                    // Ошибка показывается, пока на экране нет данных: при успешном обновлении она
                    // уже снята (LoadAsync), и важна в точности тогда, когда вместо них пусто.
                    if (d is null && _error is { } err && !_loading)
                    {
                        Body.Children.Add(
                            Kit.Text(ErrorText(err), "Garvora.Text.Body", 12).TestId("dph_error")
                        );
                        Body.Children.Add(
                            Kit.TextButton(
                                UiStrings.Retry,
                                "dph_retry",
                                () => _ = LoadAsync()
                            )
                        );
                    }
                    break;

                case "dph_phones":
                    if (d is not null)
                        Body.Children.Add(
                            Kit.Section(
                                PhoneStrings.DphPhonesTitle,
                                "dph_phones",
                                Phones(d),
                                topGap: 12
                            )
                        );
                    break;

                case "dph_recent":
                    // The journal section appears only when the rules allow it for the loaded
                    // data, even if it has entries.
                    if (d is not null && MyDeskPhonesRules.ShowRecent(d))
                        Body.Children.Add(
                            Kit.Section(
                                PhoneStrings.DphRecentTitle,
                                "dph_recent",
                                Recent(d),
                                topGap: 12
                            )
                        );
                    break;

                case "dph_pin":
                    if (d is not null)
                        Body.Children.Add(
                            Kit.Section(
                                PhoneStrings.DphPinTitle,
                                "dph_pin",
                                Pin(d),
                                topGap: 12
                            )
                        );
                    break;
            }
        }
    }

    private IEnumerable<UIElement> Phones(MyDeskPhones d)
    {
        // An empty list shows one placeholder text and no rows.
        if (d.Phones.Count == 0)
        {
            yield return Kit.Text(PhoneStrings.DphNoPhones).TestId("dph_no_phones");
            yield break;
        }
        // Whether to show extensions is decided once for the whole list, not per phone.
        var showExt = MyDeskPhonesRules.ShowExtension(d);
        foreach (var p in d.Phones)
        {
            // Blank parts are dropped before joining; vendor "yealink" and model "T54W" give
            // "Yealink T54W", and a missing model gives just "Yealink".
            var device = string.Join(
                " ",
                new[] { Capitalize(p.Vendor), p.Model }.Where(s => !string.IsNullOrWhiteSpace(s))
            );
            // Device, extension label and bind time are joined with " · "; an empty device or a
            // time text emptied by TrimTime is dropped, so no stray separators remain.
            var detail = string.Join(
                " · ",
                new[]
                {
                    device,
                    showExt && !string.IsNullOrEmpty(p.Extension)
                        ? PhoneStrings.DphExt(p.Extension)
                        : null,
                    MyDeskPhonesRules.TrimTime(
                        PhoneStrings.Table.Format(
                            MyDeskPhonesRules.BoundKey(p.Method),
                            ("time", Time(p.BoundAt))
                        )
                    ),
                }.Where(s => !string.IsNullOrWhiteSpace(s))
            );
            var del = Kit.Button(
                PhoneStrings.DphDetach,
                testId: "dph_detach_" + p.PhoneId,
                onClick: () => _ = ConfirmDetachAsync(p)
            );
            // One detach in progress disables the detach buttons of all phones, not only the one
            // being detached.
            del.IsEnabled = _detaching is null;
            var row = Kit.Row(icon: null, title: p.Label, detail, del).TestId(
                "dph_phone_" + p.PhoneId
            );
            // The highlight depends on the row layout: the first StackPanel in the row whose first
            // child is the title TextBlock. If the layout differs, the row is left plain.
            if (p.PhoneId == _highlight
                && row.Children.OfType<StackPanel>().FirstOrDefault()?.Children[0] is TextBlock title)
                // Аппарат, пришедший по claim-у, выделяем фирменным цветом заголовка строки.
                Kit.Colored(title, "Garvora.Brand.Brand.Brush");
            yield return row;
        }
    }

    private IEnumerable<UIElement> Recent(MyDeskPhones d)
    {
        // The unreadable-journal notice comes before any entries that are still listed.
        if (d.JournalUnreadable)
            yield return Kit.Text(PhoneStrings.DphJournalUnreadable);
        foreach (var b in d.DialBinds)
        {
            var detail = string.Join(
                " · ",
                new[]
                {
                    b.Label,
                    string.IsNullOrEmpty(b.Extension) ? null : PhoneStrings.DphExt(b.Extension),
                }.Where(s => s is not null)
            );
            // An empty formatted time is dropped, leaving only the status text.
            var time = string.Join(
                " · ",
                new[] { Time(b.At), b.StillBound ? PhoneStrings.DphRecentNotYou : PhoneStrings.DphRecentGone }
                    .Where(s => s.Length > 0)
            );
            // Аппарат из журнала, который всё ещё в списке своих, можно отвязать прямо отсюда.
            var mine = b.StillBound
                ? d.Phones.FirstOrDefault(p => p.PhoneId == b.PhoneId)
                : null;
            var row = Kit.Row(
                icon: null,
                title: detail,
                detail: time,
                mine is null
                    ? []
                    : [Kit.TextButton(
                        PhoneStrings.DphDetach,
                        "dph_recent_detach_" + b.PhoneId,
                        () => _ = ConfirmDetachAsync(mine)
                    )]
            );
            // For entries still bound, the second text of the row (time and "not you") is shown in
            // the danger colour.
            if (b.StillBound
                && row.Children.OfType<StackPanel>().FirstOrDefault()?.Children is { Count: > 1 } c
                && c[1] is TextBlock tb)
                Kit.Colored(tb, "Garvora.Brand.Danger.Brush");
            yield return row;
        }
    }

    private IEnumerable<UIElement> Pin(MyDeskPhones d)
    {
        // With dialling off, only one message is shown and no extension controls.
        if (d.Policy == DeskPhoneDialPolicy.Off)
        {
            yield return Kit.Text(PhoneStrings.DphDialOff).TestId("dph_dial_off");
            yield break;
        }
        yield return Kit.Caption(PhoneStrings.DphPinHint(d.PinMin, d.PinMax));
        // Per-extension headings are shown only when there is more than one extension.
        var many = d.Extensions.Count > 1;
        foreach (var e in d.Extensions)
        {
            if (many)
                yield return Kit.Label(PhoneStrings.DphExt(e.Extension), top: 8);
            // An extension without dial binding gets a message instead of status and buttons.
            if (!e.BindByDial)
            {
                yield return Kit.Text(PhoneStrings.DphDialOffMine);
                continue;
            }
            var status = Kit.Text(
                MyDeskPhonesRules.TrimTime(
                    PhoneStrings.Table.Format(
                        MyDeskPhonesRules.PinStatusKey(e, d.Policy),
                        ("time", Time(e.PinSetAt))
                    )
                ),
                "Garvora.Text.Body"
            ).TestId("dph_pin_status_" + e.OperatorId);
            // The status text is shown in the danger colour when the rules flag a PIN warning for
            // this extension under this policy.
            if (MyDeskPhonesRules.PinWarning(e, d.Policy))
                Kit.Colored(status, "Garvora.Brand.Danger.Brush");
            yield return status;
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            var set = Kit.Button(
                e.PinSet ? PhoneStrings.DphPinChange : PhoneStrings.DphPinSetAction,
                testId: "dph_pin_edit_" + e.OperatorId,
                onClick: () => _ = EditPinAsync(e, d.PinMin, d.PinMax)
            );
            set.IsEnabled = _savingPin is null;
            row.Children.Add(set);
            // Clear is offered only when a PIN is set, and it sends a null PIN.
            if (e.PinSet)
            {
                var clear = Kit.TextButton(
                    PhoneStrings.DphPinClear,
                    "dph_pin_clear_" + e.OperatorId,
                    () => _ = SavePinAsync(e.OperatorId, null)
                );
                clear.IsEnabled = _savingPin is null;
                clear.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(clear);
            }
            yield return row;
        }
    }

    /// <summary>Отвязка — деструктивное, подтверждаем (как «Выйти»).</summary>
    private async Task ConfirmDetachAsync(MyDeskPhone p)
    {
        // The recent-list detach buttons are not disabled while busy, so this check is what stops
        // a second detach from running.
        if (_detaching is not null)
            return;
        var go = await GarvoraDialogs.ConfirmIrreversibleAsync(
            Shell,
            PhoneStrings.DphDetachConfirmTitle(p.Label),
            PhoneStrings.DphDetachConfirmText,
            PhoneStrings.DphDetach,
            "dph_detach_confirm"
        );
        // The place is resolved again after the dialog; cancelling or having no place does
        // nothing.
        if (!go || Place() is not var (user, loc))
            return;
        _detaching = p.PhoneId;
        Render();
        string toastText;
        try
        {
            // Each attempt uses a new request id.
            await Host.Api.MyDeskPhoneDetachAsync(user, loc, p.PhoneId, PhoneApi.NewRequestId());
            // Серверную запись уже стёрли; в список — тоже сразу, чтобы аппарат пропал до
            // перезагрузки.
            if (_data is { } cur)
                _data = MyDeskPhonesRules.WithoutPhone(cur, p.PhoneId);
            // A removed phone can no longer be highlighted, so the highlight is dropped.
            if (_highlight == p.PhoneId)
                _highlight = null;
            toastText = PhoneStrings.DphDetached(p.Label);
            Host.Log.Info("deskphones", $"аппарат отвязан: {p.PhoneId}");
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("deskphones", $"отвязка {p.PhoneId}: {e.Status} {e.Code}");
            toastText = ErrorText(e);
        }
        // The busy flag is cleared after success or an API error, and the buttons are enabled
        // again.
        _detaching = null;
        Render();
        GarvoraToasts.Show(Shell, toastText);
        // Перезагрузка сверяет список с сервером.
        await LoadAsync();
    }

    /// <summary>Ввод PIN с повтором в диалоге; текущее значение не показываем.</summary>
    private async Task EditPinAsync(MyBindExtension e, int min, int max)
    {
        // MaxLength caps the length at max; the minimum is checked only by PinValid.
        var pin = new PasswordBox { MaxLength = max, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }
            .TestId("dph_pin_field")
            .A11yName(PhoneStrings.DphPinField);
        var repeat = new PasswordBox { MaxLength = max, MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }
            .TestId("dph_pin_repeat")
            .A11yName(PhoneStrings.DphPinRepeat);
        // An empty caption keeps space for the error text that Check fills in.
        var pinError = Kit.Colored(Kit.Caption("", 2), "Garvora.Brand.Danger.Brush");
        var repeatError = Kit.Colored(Kit.Caption("", 2), "Garvora.Brand.Danger.Brush");
        var content = new StackPanel { MinWidth = 300 };
        content.Children.Add(Kit.Caption(PhoneStrings.DphPinHint(min, max)));
        content.Children.Add(Kit.Text(PhoneStrings.DphPinField, "Garvora.Text.Body", top: 8));
        content.Children.Add(pin);
        content.Children.Add(pinError);
        content.Children.Add(Kit.Text(PhoneStrings.DphPinRepeat, "Garvora.Text.Body", top: 8));
        content.Children.Add(repeat);
        content.Children.Add(repeatError);
        var dialog = new GarvoraDialog
        {
            Title = e.PinSet ? PhoneStrings.DphPinChange : PhoneStrings.DphPinSetAction,
            Content = content,
            PrimaryText = PhoneStrings.DphPinSave,
            IsPrimaryEnabled = false,
            PrimaryTestId = "dph_pin_save",
        }.TestId("dph_pin_dialog");
        // Error texts appear only once a field has text. With min 4, a PIN "12" shows the invalid
        // message, and an empty repeat shows no mismatch but still leaves Save disabled, because
        // "12" is not equal to "".
        void Check()
        {
            var okPin = MyDeskPhonesRules.PinValid(pin.Password, min, max);
            var okRepeat = pin.Password == repeat.Password;
            pinError.Text = pin.Password.Length > 0 && !okPin
                ? PhoneStrings.DphPinInvalid(min, max)
                : "";
            repeatError.Text = repeat.Password.Length > 0 && !okRepeat
                ? PhoneStrings.DphPinMismatch
                : "";
            dialog.IsPrimaryEnabled = okPin && okRepeat;
        }
        pin.PasswordChanged += (_, _) => Check();
        repeat.PasswordChanged += (_, _) => Check();
        pin.Loaded += (_, _) => pin.Focus();
        var ok = await GarvoraDialogs.ShowAsync(Shell, dialog);
        // The value is read before both boxes are cleared, so the PIN does not stay in the
        // controls.
        var text = pin.Password;
        pin.Clear();
        repeat.Clear();
        // The PIN is checked again after the dialog, whatever the button state was.
        if (!ok || !MyDeskPhonesRules.PinValid(text, min, max))
            return;
        await SavePinAsync(e.OperatorId, text);
    }

    private async Task SavePinAsync(string operatorId, string? pin)
    {
        // Only one PIN save runs at a time, and a save needs a place.
        if (_savingPin is not null || Place() is not var (user, loc))
            return;
        _savingPin = operatorId;
        Render();
        string toastText;
        try
        {
            var r = await Host.Api.MyBindPinAsync(user, loc, operatorId, pin, PhoneApi.NewRequestId());
            // The server response is merged into the cached data, so no reload is needed.
            if (_data is { } d)
                _data = MyDeskPhonesRules.WithPin(d, r);
            // The toast follows the server's PinSet in the response, not whether a PIN was sent.
            toastText = r.PinSet ? PhoneStrings.DphPinSaved : PhoneStrings.DphPinCleared;
            Host.Log.Info("deskphones", $"PIN привязки {operatorId}: {(r.PinSet ? "задан" : "убран")}");
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("deskphones", $"PIN привязки {operatorId}: {e.Status} {e.Code}");
            toastText = ErrorText(e);
        }
        _savingPin = null;
        Render();
        GarvoraToasts.Show(Shell, toastText);
    }

    /// <summary>Текст ошибки; пределы PIN берутся из загруженных данных (по умолчанию 4–8).</summary>
    private string ErrorText(Exception e)
    {
        // Before any data has loaded, for example after a failed first load, the limits default to
        // 4 and 8.
        var min = _data?.PinMin ?? 4;
        var max = _data?.PinMax ?? 8;
        var key = MyDeskPhonesRules.ErrorKey(e);
        // If the error has no known text key, a generic failure text with the failure code is
        // shown; otherwise the keyed template is filled with min and max.
        return key is null
            ? PhoneStrings.DphFailed(MyDeskPhonesRules.FailCode(e))
            : PhoneStrings.Table.Format(key, ("min", min), ("max", max));
    }

    private static string Time(string iso) =>
        MyDeskPhonesRules.Time(iso, GarvoraLanguage.Culture);

    private static string Capitalize(string s) =>
        !string.IsNullOrEmpty(s) ? char.ToUpperInvariant(s[0]) + s[1..] : s;
}
