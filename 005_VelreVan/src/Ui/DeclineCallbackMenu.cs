/*
 * Adds "decline and call back" to an incoming call. For decides whether the option applies and
 * returns an action that takes a preset and a due time. Open shows the preset menu and passes the
 * choice to that action. Fixed presets send a due time of 0, while "custom" goes through a
 * date-and-time dialog that yields a Unix-millisecond due time. The action first rejects the call,
 * then creates the callback task in the background and reports the outcome as a toast.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.Tasks;
using Garvora.UI.Controls;
using ControlsPrimitives = System.Windows.Controls.Primitives;

namespace VelreVan.Ui;

/// <summary>«Отклонить и перезвонить» для входящего звонка: меню пресетов (10 минут, час, вечером, свой момент);
/// выбор отклоняет звонок и создаёт задачу обратного звонка.</summary>
internal static class DeclineCallbackMenu
{
    public const string CloseId = "decline_cb_close";

    /// <summary>Пресет и идентификатор его пункта меню.</summary>
    public static readonly IReadOnlyList<(string Preset, string TestId)> Rows =
    [
        ("10m", "decline_cb_10m"),
        ("1h", "decline_cb_1h"),
        ("evening", "decline_cb_evening"),
        ("custom", "decline_cb_custom")
    ];

    /// <summary>Действие для карточки звонка или null, если пункта быть не должно.</summary>
    public static Action<string, long>? For(PhoneShell? shell, PhoneCallView call, Action reject)
    {
        // A null shell makes the whole chain null, so no shell and no account both give no menu
        // item.
        PhoneDeviceAccount? account = shell?.Host.Connector.Account;
        if (account is null)
        {
            return null;
        }
        // Звонок на линии, от пира, мониторинг или облачный — пункта нет.
        if (call.Place is not null || call.LocalLineId is not null || call.PeerHex is not null
            || call.Monitor || call.CloudCallId is not null)
        {
            // Any one of these markers is enough to drop the option.
            return null;
        }
        // When a ring hub is current its board supplies the key; otherwise, or if the board yields
        // null, the call's own RingKey is used.
        string? key = Ring.RingHub.Current?.Board.KeyOf(call.Id, call.RingKey) ?? call.RingKey;
        if (!DeclineCallback.Available(call.Number, key, account.LocationId, true, true))
        {
            return null;
        }
        // The returned action captures the account's location and the resolved key.
        return (preset, due) =>
        {
            // Reject runs first and synchronously, so the call is declined even if creating the
            // task later fails.
            reject();
            // The shell is non-null here because the account was read through it; the send is not
            // awaited.
            _ = SendAsync(shell!, call, key!, account.LocationId, preset, due);
        };
    }

    /// <summary>Якорь кнопки → меню: пресеты пунктами; «свой момент» → <see cref="PickAsync"/>.</summary>
    public static void Open(FrameworkElement anchor, Action<string, long> choose,
        string tz, Func<System.Windows.DependencyObject?>? dialogAnchor = null)
    {
        ContextMenu menu = new ContextMenu { PlacementTarget = anchor, Placement = ControlsPrimitives.PlacementMode.Bottom }
            .TestId("decline_cb_presets");
        AutomationProperties.SetName(menu, PhoneStrings.IncDeclineCbTitle);
        // The first item is a disabled, unfocusable title, not a choice.
        menu.Items.Add(new MenuItem { Header = PhoneStrings.IncDeclineCbTitle, IsEnabled = false, Focusable = false });
        foreach ((string preset, string testId) in Rows)
        {
            // "custom" is skipped without a dialog anchor because PickAsync needs one to show its
            // dialog.
            if (preset == "custom" && dialogAnchor is null)
            {
                continue;
            }
            MenuItem item = new() { Header = Label(preset) };
            item.TestId(testId);
            item.Click += (_, _) =>
            {
                if (preset == "custom")
                {
                    _ = PickAsync(dialogAnchor!, choose, tz);
                }
                else
                {
                    // Fixed presets pass 0 as the due time; only "custom" carries an explicit
                    // time.
                    choose(preset, 0);
                }
            };
            menu.Items.Add(item);
        }
        // Escape closes the menu explicitly.
        menu.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                menu.IsOpen = false;
            }
        };
        menu.IsOpen = true;
    }

    /// <summary>Подпись пресета; неизвестный пресет подписывается как «свой момент».</summary>
    public static string Label(string preset) => preset switch
    {
        "10m" => PhoneStrings.IncDeclineCb10m,
        "1h" => PhoneStrings.IncDeclineCb1h,
        "evening" => PhoneStrings.IncDeclineCbEvening,
        "custom" => PhoneStrings.IncDeclineCbCustom,
        _ => PhoneStrings.IncDeclineCbCustom
    };

    /// <summary>Свой момент: диалог с датой и временем (HH:mm); при неверном вводе время сбрасывается на исходное.</summary>
    private static async Task PickAsync(Func<System.Windows.DependencyObject?> dialogAnchor,
        Action<string, long> choose, string tz)
    {
        // The anchor is resolved when the item is clicked. If it is null nothing is shown and
        // choose is never called.
        System.Windows.DependencyObject? anchor = dialogAnchor();
        if (anchor is null)
        {
            return;
        }
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        (DateTime defaultDate, string startTime) = DeclineCallback.CustomDefault(tz, nowMs);
        // The picker allows dates from today up to 30 days ahead, based on the local date.
        DatePicker date = new DatePicker { SelectedDate = defaultDate, DisplayDateStart = DateTime.Today,
            DisplayDateEnd = DateTime.Today.AddDays(30) }.TestId("decline_cb_custom_date");
        // A maximum of five characters fits the "HH:mm" format.
        TextBox time = new TextBox { Text = startTime, MaxLength = 5, Width = 80,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left }.TestId("decline_cb_custom_time");
        StackPanel panel = new();
        panel.Children.Add(date);
        panel.Children.Add(Kit.Caption("HH:mm", 8));
        panel.Children.Add(time);
        GarvoraDialog dlg = new()
        {
            Title = PhoneStrings.IncDeclineCbCustom,
            Content = panel,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = true
        };
        // The dialog is shown again each time the primary button is pressed with bad input;
        // closing it any other way ends the loop without a choice.
        while (await GarvoraDialogs.ShowAsync(anchor, dlg))
        {
            // CustomDue is given the current time on every attempt. A null result means the input
            // was rejected.
            if (date.SelectedDate is { } pickedDate
                && DeclineCallback.CustomDue(pickedDate, time.Text, tz, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) is
                    { } pickedDue)
            {
                choose("custom", pickedDue);
                return;
            }
            // Bad input resets the time text to the default before the dialog reopens.
            time.Text = startTime;
        }
    }

    /// <summary>Создание задачи обратного звонка; итог и ошибка показываются тостом.</summary>
    private static async Task SendAsync(PhoneShell shell, PhoneCallView call, string key,
        string locationId, string preset, long due)
    {
        // The task uses the device's IANA zone, not the tz passed to Open.
        string tz = DeviceTimeZone.IanaId();
        try
        {
            CallbackCaseResult result = await Tasks.TaskHub.Of(shell).Service.CreateAsync(
                DeclineCallback.Draft(call, key, locationId, preset, tz, due));
            // Only the result's type name is logged.
            shell.Host.Log.Info("call", "отклонить и перезвонить (" + preset + "): " + result.GetType().Name);
            string text = DeclineCallback.ResultText(result, CallsHub.Texts, tz, true);
            // BeginInvoke queues the toast on the shell's dispatcher, whichever thread the
            // continuation resumes on.
            shell.Dispatcher.BeginInvoke(() => GarvoraToasts.Show(shell, text));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException ends here, is logged by type name only
            // and shows a generic failure toast.
            shell.Host.Log.Info("call", "отклонить и перезвонить: " + ex.GetType().Name);
            shell.Dispatcher.BeginInvoke(() => GarvoraToasts.Show(shell, PhoneStrings.IncDeclineCbFailed));
        }
    }
}
