/*
 * Builds the wording and the follow-up button for a queued write that the server rejected, and
 * shows that wording as a silent Windows toast. Text pairs a subject chosen by the action's Kind
 * with a reason chosen by its LastError. ActionOf picks a label, a test id ending in the action
 * id, and a callback that either dismisses the action and opens the number card or hands the
 * action to SaveContactFlow. Notify creates one shared toast presenter on its first call and
 * reuses Text as the toast body.
 */
using Garvora.Core.Support;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace VelreVan.Ui;

/// <summary>
/// Уведомление о сохранении, отклонённом сервером. Тихое.
/// id действия = id записи очереди.
/// </summary>
internal static class Attention
{
    /// <summary>
    /// Constructed at most once. It stays null for good if the constructor throws, because _tried
    /// is set before construction.
    /// </summary>
    static WindowsToastPresenter? _presenter;
    static bool _tried;
    /// <summary>
    /// Serves both as the toast group and as the log category for failures.
    /// </summary>
    const string Group = "attention";

    /// <summary>Содержимое строки: что не сохранено и почему.</summary>
    public static string Text(PendingAction a)
    {
        // May be null. Later lines then fall back to empty labels and phones instead of failing.
        var w = QueuedWrite.Of(a);
        // Phonebook failures map their code through NumberCardWords to a string-table key. Any
        // other kind gets generic rejection text: callback wording when Kind starts with
        // "callback." (ordinal), connection wording otherwise, plus the raw LastError or an empty
        // string.
        var reason = a.Kind switch
        {
            "caller.save" => CallerReason(a),
            "phonebook.number" => PhoneStrings.Table.Get(NumberCardWords.Key(NumberCardWords.FailureOfCode(a.LastError))),
            _ => PhoneStrings.WorkActionRejected(a.Kind.StartsWith("callback.", StringComparison.Ordinal)
                ? PhoneStrings.WorkActionCallback : PhoneStrings.WorkActionConnection,
                a.LastError ?? "")
        };
        // The subject follows QueuedWrite.Mode. For example, Mode "note" with Label "Ann" gives
        // AttnNote("Ann") + " — " + reason. Any other mode, or a null write, uses the contact
        // wording.
        if (a.Kind == "caller.save")
        {
            var name = w?.Label ?? "";
            var upd = w?.Mode switch { "note" => PhoneStrings.AttnNote(name), "link" => PhoneStrings.AttnLink(name),
                _ => PhoneStrings.AttnContact(name) };
            return upd + " — " + reason;
        }
        // Kinds other than the two known ones return the reason alone, with no subject.
        if (a.Kind != "phonebook.number") return reason;
        var s = w?.Phone ?? "";
        return PhoneStrings.AttnBook(s) + " — " + reason;
    }

    /// <summary>Чем объяснить отказ по его коду.</summary>
    static string CallerReason(PendingAction a) => a.LastError switch
    {
        "already_exists" when RejectedCard.Of(a) is { } c => PhoneStrings.AlreadyInBase(c.Name ?? ""),
        "already_exists" => PhoneStrings.AlreadyInBase(""),
        "not_found" => PhoneStrings.NumberNotInBase,
        "quick_clients_disabled" => PhoneStrings.QuickClientsOff,
        "forbidden" => PhoneStrings.NoBaseAccess,
        "name_required" => PhoneStrings.NameRequired,
        "note_required" => PhoneStrings.NoteRequired,
        _ => PhoneStrings.NotSavedRetry,
    };

    /// <summary>Действие у строки: подпись, id для тестов и что выполнить.</summary>
    public sealed record Act(string Label, string TestId, Func<Task> Run);

    /// <summary>
    /// Returns null when the queue entry has no readable write or the kind is not handled.
    /// </summary>
    public static Act? ActionOf(PhoneShell shell, PendingAction a)
    {
        var w = VelreVan.Offline.QueuedWrite.Of(a); if (w == null) return null;
        switch (a.Kind)
        {
            case "phonebook.number":
                return new Act(PhoneStrings.AttnFix, "attention_fix_" + a.Id, () => OpenCard(shell, a, w.Phone));
            // This guarded case must stay above the plain caller.save case. Otherwise saves that
            // started from the card would never reopen the card.
            case "caller.save" when w.Source == "card":
                return new Act(PhoneStrings.AttnFix, "attention_fix_" + a.Id, () => OpenCard(shell, a, w.Phone));
            case "caller.save":
            {
                // Every branch runs the same ResolveAsync and differs only in label and test-id
                // prefix. "counterparty_mismatch" shares the save-as-new offer, while CallerReason
                // words it as the generic retry.
                return a.LastError switch
                {
                    "already_exists" when RejectedCard.Of(a) is { } c => new Act(PhoneStrings.AttnAddNoteTo(c.Name ?? ""), "attention_add_note_" + a.Id, () => SaveContactFlow.ResolveAsync(shell, a)),
                    "already_exists" => new Act(PhoneStrings.AttnAddNoteTo(""), "attention_add_note_" + a.Id, () => SaveContactFlow.ResolveAsync(shell, a)),
                    "not_found" or "counterparty_mismatch" => new Act(PhoneStrings.AttnSaveAsNew, "attention_as_new_" + a.Id, () => SaveContactFlow.ResolveAsync(shell, a)),
                    "quick_clients_disabled" or "forbidden" => new Act(PhoneStrings.SaveOnlyForMe, "attention_only_mine_" + a.Id, () => SaveContactFlow.ResolveAsync(shell, a)),
                    _ => new Act(PhoneStrings.AttnFix, "attention_fix_" + a.Id, () => SaveContactFlow.ResolveAsync(shell, a)),
                };
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Awaits dismissal of the entry by its id before opening the card for the phone, so the card
    /// opens only once the dismissal call has completed.
    /// </summary>
    static async Task OpenCard(PhoneShell shell, PendingAction a, string phone)
    {
        await shell.Host.Actions.DismissAsync(a.Id);
        NumberCardHub.Open(shell, phone);
    }

    /// <summary>Баннер + Центр событий. Ошибка баннера — в журнал, не
    /// в вызывающего.</summary>
    public static void Notify(PhoneHost host, PendingAction a)
    {
        // Every failure except OutOfMemoryException is logged under Group and never reaches the
        // caller.
        try
        {
            if (!_tried)
            {
                _tried = true;
                _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle,
                    null, WindowsAppPaths.Package(), host.Log);
            }
            // When there is no presenter or it reports Disabled, the method returns without
            // logging.
            if (_presenter is null || _presenter.Disabled) return;
            // Built from "attention:" plus the action id. The last Show argument is a UTC time one
            // day ahead.
            var tag = NotificationTag.For("attention:" + a.Id);
            _presenter.Show(
                ToastXml.Build("phone", new AppNotification
                {
                    Data = new Dictionary<string, string> { ["type"] = "phone.attention" },
                    Title = PhoneStrings.AttnTitle,
                    Body = Text(a),
                    Silent = true,
                }),
                tag, Group, DateTimeOffset.UtcNow.AddDays(1));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            host.Log.Warn(Group, "уведомление не показано", ex);
        }
    }
}
