using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Garvora.Core.Support;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Strings;
using Garvora.Platform.Notifications;
using Garvora.Platform;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Запись, которую система не сможет сделать сама — после отказа сервера или из <b>Входящих изменений</b>. Всё,
/// что система разруливает без оператора, в лоток не пропишется: пользователь не узнаёт то, с чем нечего делать.</summary>
internal static class Attention
{
    private static WindowsToastPresenter? _presenter;
    private static bool _tried;
    private const string Group = "attention";

    /// <summary>«Запись не сохранилась — имя уже занято другим клиентом»: какая запись не прошла и почему,
    /// на звонке этого не разберёшь.</summary>
    public static string Text(PendingAction a)
    {
        // w can be null here, and the texts below then fall back to an empty label or phone.
        var w = QueuedWrite.Of(a);
        switch (a.Kind)
        {
            case "caller.save":
                var label = w?.Label ?? "";
                // A null or unrecognised mode reads as a contact.
                var what = w?.Mode switch
                {
                    "note" => PhoneStrings.AttnNote(label),
                    "link" => PhoneStrings.AttnLink(label),
                    _ => PhoneStrings.AttnContact(label),
                };
                return $"{what} — {CallerReason(a)}";
            case "phonebook.number":
                return $"{PhoneStrings.AttnBook(w?.Phone ?? "")} — {PhoneStrings.Table.Get(NumberCardWords.Key(NumberCardWords.FailureOfCode(a.LastError)))}";
            // Kinds starting with "callback." get the callback wording and all others the
            // connection wording; the error only ever appears filtered through SafeCode.
            default:
                return PhoneStrings.WorkActionRejected(
                    a.Kind.StartsWith("callback.", StringComparison.Ordinal) ? PhoneStrings.WorkActionCallback : PhoneStrings.WorkActionConnection,
                    SafeCode(a.LastError));
        }
    }

    /// <summary><c>last_error</c> может нести сырой <c>ex.Message</c> — наружу только коды.</summary>
    internal static string SafeCode(string? error) => error is { Length: > 0 and <= 40 } s && Regex.IsMatch(s, "^[a-z0-9_.:-]+$") ? s : "—";

    /// <summary>Причина по коду, без обрамления и визита к карточке: та держала бы общую кнопку, сносящую правку другой
    /// записи, и открылась бы даже для записи, исчезнувшей из очереди.</summary>
    private static string CallerReason(PendingAction a) => a.LastError switch
    {
        "already_exists" when RejectedCard.Of(a) is { } c => PhoneStrings.AlreadyInBase(c.Name ?? ""),
        "not_found" => PhoneStrings.NumberNotInBase,
        "quick_clients_disabled" => PhoneStrings.QuickClientsOff,
        "forbidden" => PhoneStrings.NoBaseAccess,
        "name_required" => PhoneStrings.NameRequired,
        "note_required" => PhoneStrings.NoteRequired,
        _ => PhoneStrings.NotSavedRetry,
    };

    /// <summary>Что можно сделать с записью, а не просто узнать о ней; ни одного действия — значит, некуда идти, и
    /// уведомление всё равно нужно.</summary>
    public sealed record Act(string Label, string TestId, Func<System.Threading.Tasks.Task> Run);

    /// <summary>
    /// Null means no action to offer: no queued write, or a kind this tray cannot fix. Card-sourced
    /// saves and phonebook numbers go to the number card; other saves get an action chosen by error
    /// code.
    /// </summary>
    public static Act? ActionOf(PhoneShell shell, PendingAction a)
    {
        var w = QueuedWrite.Of(a);
        if (w is null) return null;
        switch (a.Kind)
        {
            // The guarded case has to precede the plain "caller.save" case, which would otherwise
            // swallow it.
            case "caller.save" when w.Source == "card":
                return new Act(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => OpenCard(shell, a, w.Phone));
            case "caller.save":
                break;
            case "phonebook.number":
                return new Act(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => OpenCard(shell, a, w.Phone));
            default:
                return null;
        }
        // Reached only for caller.save entries that did not come from the card.
        switch (a.LastError)
        {
            // already_exists without a rejected card drops to the generic fix below.
            case "already_exists" when RejectedCard.Of(a) is { } card:
                return new Act(PhoneStrings.AttnAddNoteTo(card.Name ?? ""), $"attention_add_note_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            case "not_found":
            case "counterparty_mismatch":
                return new Act(PhoneStrings.AttnSaveAsNew, $"attention_as_new_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            case "quick_clients_disabled":
            case "forbidden":
                return new Act(PhoneStrings.SaveOnlyForMe, $"attention_only_mine_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
            default:
                return new Act(PhoneStrings.AttnFix, $"attention_fix_{a.Id}", () => SaveContactFlow.ResolveAsync(shell, a));
        }
    }

    /// <summary>На номер: убрать запись из очереди и открыть карточку этого номера.</summary>
    private static async System.Threading.Tasks.Task OpenCard(PhoneShell shell, PendingAction a, string phone)
    {
        // Dismissal comes first; if it throws, the card is not opened and the entry stays queued.
        await shell.Host.Actions.DismissAsync(a.Id);
        NumberCardHub.Open(shell, phone);
    }

    /// <summary>Уведомление ОС о записи, требующей внимания. Если показ уведомлений недоступен, попытка не повторяется.</summary>
    public static void Notify(PhoneHost host, PendingAction a)
    {
        try
        {
            if (!_tried)
            {
                // _tried is set before the presenter is built, so a constructor that throws is
                // never retried on later notifications; _presenter then stays null and every later
                // call returns early.
                _tried = true;
                _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), host.Log);
            }
            // A disabled presenter silently drops the notification.
            if (_presenter is null || _presenter.Disabled) return;
            // One tag per action id, so every notification for the same entry carries the same tag
            // in the attention group.
            var tag = NotificationTag.For("attention:" + a.Id);
            _presenter.Show(
                ToastXml.Build("phone", new AppNotification { Data = new Dictionary<string, string> { ["type"] = "phone.attention" }, Title = PhoneStrings.AttnTitle, Body = Text(a), Silent = true }),
                tag, Group, DateTimeOffset.UtcNow.AddDays(1));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            host.Log.Warn(Group, "уведомление не показано", ex);
        }
    }
}
