/*
 * Keeps the taskbar jump list in step with the shell's data, view and favourite colleagues, and
 * runs quick actions by kind. Attach hooks one handler onto three change events. On each event the
 * handler builds a plan from the current extension state and favourites and passes it to Apply.
 * Apply republishes only when the plan's key differs from the last published one. Run opens a tab
 * or settings, and for the do-not-disturb kinds it starts SetDnd without awaiting it, so SetDnd
 * reports its own outcome through toasts.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shell;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Действия из меню значка на панели задач.</summary>
public static class HomeShortcuts
{
    public const PhoneUiElement Element = PhoneUiElement.HomeAppShortcuts;

    // Что уже лежит в списке перехода — то же меню публиковать повторно не нужно.
    static string _published = "";

    /// <summary>Следит за витринами и публикует ярлыки; возвращает отписку.</summary>
    public static Action Attach(PhoneShell shell)
    {
        // The same local function is used to subscribe and to unsubscribe, so the -= calls in the
        // returned action remove the delegates that were added here.
        void Follow() => Publish(shell);
        shell.Data.Changed += Follow;
        shell.Host.ViewChanged += Follow;
        ColleagueOrderUi.Changed += Follow;
        // Publishes once right away, so the list matches the current state without waiting for the
        // first change event.
        Follow();
        return () =>
        {
            shell.Data.Changed -= Follow;
            shell.Host.ViewChanged -= Follow;
            ColleagueOrderUi.Changed -= Follow;
            if (shell.Host.Connector.Account == null) Apply([], shell.Host); // вышел — ушло и меню
        };
    }

    public static void Run(PhoneShell shell, QuickKind kind)
    {
        switch (kind)
        {
            case QuickKind.Dial: shell.OpenTab(PhoneTab.Dial); break;
            case QuickKind.Colleagues: shell.OpenTab(PhoneTab.Contacts); break;
            case QuickKind.Home: shell.OpenTab(PhoneTab.Home); break;
            case QuickKind.DndOn:
            case QuickKind.DndOff:
                // Settings open first, then the request starts with its task discarded, so Run
                // stays synchronous; SetDnd shows a toast for each outcome it handles.
                shell.OpenSettings();
                _ = SetDnd(shell, kind == QuickKind.DndOn);
                break;
        }
    }

    // Запрет админом объясняем отдельно, а не сообщением о сети.
    static async Task SetDnd(PhoneShell shell, bool on)
    {
        // The admin block is checked only when turning DND on, and only when the permission is
        // explicitly false. A missing extension or missing permission data lets the request go
        // ahead.
        if (on && shell.Data.Extension?.PresenceAllow?.Dnd is false)
        {
            GarvoraToasts.Show(shell, PhoneStrings.AaDisabledByAdminHint);
            return;
        }
        try
        {
            var c = await shell.Data.SetDndAsync(on);
            // A null result gets the waiting-for-network text and a pending result gets the
            // awaiting-confirmation text. Only a confirmed result announces DND as on or off.
            GarvoraToasts.Show(shell, c is null ? PhoneStrings.WorkWaitingForNetwork(1)
                : c.Pending ? PhoneStrings.WaitingConfirmation
                : on ? PhoneStrings.DndIsOn : PhoneStrings.DndIsOff);
        }
        catch (PhoneApiException e)
        {
            GarvoraToasts.Show(shell, e.Offline ? PhoneStrings.NoInternet
                : Home.PresenceButtons.IsNotAllowed(e.Code) ? PhoneStrings.AaDisabledByAdminHint
                : e.Code == "dnd_unsupported" ? PhoneStrings.DndUnavailable
                : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status));
        }
        catch (PaOpException e)
        {
            GarvoraToasts.Show(shell, Home.PresenceButtons.IsNotAllowed(e.Result.Code, e.Result.Detail)
                ? PhoneStrings.AaDisabledByAdminHint
                : CallFeaturesHub.T(PhoneText.Of(e.Result.StringKey ?? nameof(PhoneStrings.PaReasonNeedsPbx))));
        }
    }

    static void Publish(PhoneShell shell)
    {
        var host = shell.Host;
        var me = shell.Data.Extension;
        // Живой элемент знает и запрошенное, и подтверждённое состояние.
        var dndControl = me?.DndControl;
        // The live control's On value wins; the extension's own Dnd flag is used only when there
        // is no control.
        var dnd = dndControl?.On ?? me?.Dnd;
        var dndSupported = dndControl?.Supported ?? false;
        var dndPending = dndControl?.Pending ?? false;
        var dndRequested = dndControl?.RequestedOn;
        // Без данных о разрешении считаем, что переключать можно.
        var quick = new DndQuick(dnd, dndSupported, dndPending, dndRequested, me?.PresenceAllow?.Dnd is not false);
        var colleagues = ColleagueOrderUi.Favorites(shell).Select(d => (d.Extension, d.Name)).ToList();
        // The plan receives whether an account is signed in, the DND state, whether home
        // favourites are visible, the favourites, the extension number (from the extension data,
        // else from the account) and the account location.
        var plan = ShortcutPlan.Of(host.Connector.Account is not null, quick,
            shell.View.Visible(PhoneUiElement.HomeFavorites), colleagues,
            me?.Extension ?? host.Connector.Account?.Extension, host.Connector.Account?.LocationId);
        Apply(plan, host);
    }

    static void Apply(IReadOnlyList<ShortcutSpec> plan, PhoneHost? host = null)
    {
        // То же меню не трогает список — он не мигает при каждой перерисовке.
        var key = string.Join("|", plan.Select(s => $"{s.Id}:{s.Kind}:{s.Name}")) + "|" + PhoneStrings.TabDial;
        if (key == _published || Application.Current is not { } app) return;
        try
        {
            // Иконку берёт от exe.
            var exe = Environment.ProcessPath ?? "";
            // With frequent and recent categories off, the list holds only the planned tasks.
            var list = new JumpList { ShowFrequentCategory = false, ShowRecentCategory = false };
            foreach (var s in plan)
            {
                var (title, description) = Labels(s);
                var task = new JumpTask
                {
                    Title = title,
                    Description = description,
                    ApplicationPath = exe,
                    IconResourcePath = exe,
                    Arguments = ShortcutPlan.Argument(s),
                    CustomCategory = s.Kind == ShortcutSpec.Kinds.Favorite ? PhoneStrings.Favorites : null
                };
                list.JumpItems.Add(task);
            }
            JumpList.SetJumpList(app, list);
            list.Apply();
            // The key is stored only after Apply succeeds, so a failed publish is tried again on
            // the next change.
            _published = key;
        }
        // Отказ Windows или COM — не сбой приложения.
        catch (Exception e) when (e is InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            // When no host is given, as from the detach path, a failure is dropped without
            // logging.
            host?.Log.Warn("shortcuts", "ярлыки значка не опубликованы: " + e.GetType().Name);
        }
    }

    // Вторая строка — подсказка к ярлыку.
    static (string Title, string Description) Labels(ShortcutSpec s) => s.Kind switch
    {
        ShortcutSpec.Kinds.Dial => (PhoneStrings.TabDial, PhoneStrings.TabDial),
        ShortcutSpec.Kinds.DndOn => (PhoneStrings.QsDndOn, PhoneStrings.QsDndOn),
        ShortcutSpec.Kinds.DndOff => (PhoneStrings.QsDndOff, PhoneStrings.QsDndOff),
        ShortcutSpec.Kinds.DndUnknown => (PhoneStrings.Dnd, PhoneStrings.Dnd),
        ShortcutSpec.Kinds.Colleagues => (PhoneStrings.QsColleagues, PhoneStrings.QsColleagues),
        _ => (s.Name ?? s.Extension ?? "…", PhoneStrings.QsCallTo(s.Name ?? s.Extension))
    };
}
