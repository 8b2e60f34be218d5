using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The plan page flow: open the page once (a second call only reveals the stack top), and save through the
/// offline queue with its outcomes.</summary>
internal static class MyPlanFlow
{
    /// <summary>Gates on the same shape Home shows connections for, and never on an unreadable one.</summary>
    public static bool Show(PhoneMyConnections? c) => c is not null && HomeRules.ShowConnections(c) && !c.Unreadable;

    /// <summary>Opens the page, or reveals the one already open — a second call never stacks a twin.</summary>
    public static Task OpenAsync(PhoneShell shell)
    {
        // With no connections loaded there is nothing to show, so no page is pushed.
        var c = HomeData.For(shell).Connections;
        if (c is null) return Task.CompletedTask;
        var stack = shell.Pages.Pages;
        var existing = stack.ToList().FindIndex(p => p is MyPlanPage);
        if (existing >= 0)
        {
            // Pops the page sitting above the existing plan page so it becomes the top again; a
            // plan page already on top is left alone.
            if (existing < stack.Count - 1) shell.Pages.Pop(stack[existing + 1]);
            return Task.CompletedTask;
        }
        shell.Pages.Push(new MyPlanPage(shell, c, shell.Host.Connector.Account?.ConnectionId));
        return Task.CompletedTask;
    }

    public static async Task SaveAsync(PhoneShell shell, MyPlanPage page)
    {
        // Ignores a save when nothing changed or a save is already running, so only one request is
        // in flight.
        if (!page.Dirty || page.Saving) return;
        var home = HomeData.For(shell);
        page.Saving = true;
        var outcome = await home.SavePlanAsync(page.Request);
        page.Saving = false;
        switch (outcome)
        {
            case SendOutcome.Done:
                GarvoraToasts.Show(shell, PhoneStrings.PlanSaved);
                page.Leave();
                break;
            // When queued offline the page closes as it does on success, since the queue will send
            // the change later.
            case SendOutcome.RetryLater:
                GarvoraToasts.Show(shell, PhoneStrings.PlanOffline);
                page.Leave();
                break;
            case SendOutcome.Rejected { Code: "rev_conflict" }:
                // On a revision conflict the page reloads the fresh connections with a conflict
                // note; without fresh data the page keeps its edits.
                if (home.Connections is { } fresh) page.Reset(fresh, PhoneStrings.PlanConflict, false);
                break;
            case SendOutcome.Rejected { Code: "executor_feature_required" }:
                page.DirectUnsupported();
                break;
            case SendOutcome.Rejected { Code: "self_service_disabled" }:
                // Falls back to the page's own source when no fresh connections exist and resets
                // with the read-only flag set.
                page.Reset(home.Connections ?? page.Source, null, true);
                break;
            case SendOutcome.Rejected r:
                GarvoraToasts.Show(shell, PhoneStrings.AppErrGeneric(r.Code));
                break;
        }
    }

    public static Task<bool> ConfirmDiscard(PhoneShell shell) => GarvoraDialogs.ShowAsync(shell, new()
    {
        Title = PhoneStrings.PlanDiscardTitle,
        PrimaryText = PhoneStrings.PlanDiscard,
        SecondaryText = PhoneStrings.PlanKeepEditing,
        ShowSecondary = true,
        IsDestructive = true,
    });
}
