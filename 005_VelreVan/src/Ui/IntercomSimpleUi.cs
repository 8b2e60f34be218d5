/*
 * Static helpers for intercom dialogs: text lookup, routing of hub entry taps, the enable dialog
 * and the issue dialog. Strings resolve through PhoneStrings.Table, and raw keys go through
 * IcText.Pascal first. EnableAsync keeps its dialog open while the server call runs and closes it
 * only on success, showing the returned error key otherwise. IssueAsync shows a reason and may
 * offer one fix, either a retry callback or a path in the admin portal opened in the browser.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui;

/// <summary>Приборные диалоги: одно действие, итог ответом сервера.</summary>
internal static class IntercomSimpleUi
{
    /// <summary>
    /// A null parameter name means a plain lookup; otherwise the key is formatted with the single
    /// (p, v) pair.
    /// </summary>
    public static string Text(IcText? t)
        => t.Text((key, p, v) => p is null ? PhoneStrings.Table.Get(key) : PhoneStrings.Table.Format(key, (p, v)));

    public static string Str(string key) => PhoneStrings.Table.Get(IcText.Pascal(key));

    /// <summary>Открыть admin-портал по пути во внешнем браузере.</summary>
    public static void OpenAdmin(PhoneShell shell, string path)
    {
        // The URL combines the brand's admin base, the current UI language and the path.
        var brand = shell.Host.Auth.Sessions.Brand;
        SelfServe.PbxHub.OpenExternal(IntercomAdmin.Url(brand.AdminWebBase, GarvoraLanguage.Current, path));
    }

    /// <summary>Тап по строке хаба.</summary>
    public static async void Tap(PhoneShell shell, IntercomEntryView view)
    {
        // Cases without a match, including OpenTalk with no argument or no talk service, do
        // nothing. For Enable, the hub opens only when enabling succeeded.
        switch (view.Tap)
        {
            case IntercomEntryTap.Enable:
                if (await EnableAsync(shell)) IntercomHubPage.Open(shell);
                break;
            case IntercomEntryTap.Issue:
                await IssueAsync(shell, IntercomIssueCard.Of(view.Arg, shell.Host.Intercom?.Entry.Owner ?? false), PhoneStrings.CtrIcTitle, () => shell.Host.Intercom?.RefreshEntryAsync(), "icom-issue");
                break;
            case IntercomEntryTap.OpenTalk when view.Arg is { } target && shell.Host.Talk is { } talk:
                var joined = await talk.JoinAsync(target);
                // A join with neither a session nor an error key does nothing.
                if (joined.Session is { } session) TalkScreenPage.Open(shell, session);
                else if (joined.ErrorKey is { } key) GarvoraToasts.Show(shell, TalkUi.Error(key));
                break;
            case IntercomEntryTap.OpenTalks:
                TalkRosterPage.Open(shell);
                break;
            case IntercomEntryTap.OpenPair:
                // The hub is pushed first so the staff page sits above it and going back lands on
                // the hub; Open skips the push when the hub is already on top.
                IntercomHubPage.Open(shell);
                IntercomStaffPage.Open(shell, view.Arg);
                break;
            case IntercomEntryTap.OpenHub:
                IntercomHubPage.Open(shell);
                break;
        }
    }

    /// <summary>Включить с хоста. <b>true</b> — можно идти дальше.</summary>
    public static async Task<bool> EnableAsync(PhoneShell shell)
    {
        if (shell.Host.Intercom is not { } hub) return false;
        var offer = hub.Overview?.Enable;
        // With no offer, or one that cannot be used, the user is told to ask the owner and the
        // result is false.
        if (offer is null || !offer.Can)
        {
            await GarvoraDialogs.AlertAsync(shell, PhoneStrings.CtrIcTitle, PhoneStrings.CtrIsOffAskOwner, "icom-enable-ask-owner");
            return false;
        }

        var content = new StackPanel();
        var hint = Kit.Text(PhoneStrings.CtrIsEnableHint).TestId("icom-enable-hint");
        hint.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(hint);
        if (offer.MonthlyCapUsd is { } usd)
            content.Children.Add(Kit.Caption(PhoneStrings.CtrIsEnableCap(IntercomEnable.FmtUsd(usd)), 8).TestId("icom-enable-cap"));

        CheckBox? consent = null;
        // The consent checkbox appears only when the offer needs it, and the primary button starts
        // disabled until it is checked.
        if (offer.NeedsConsent)
        {
            var warn = Kit.Caption(PhoneStrings.CtrIsEnableRuWarn, 12).TestId("icom-enable-ru");
            warn.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(warn);
            consent = new CheckBox
            {
                Content = new TextBlock { Text = PhoneStrings.CtrIsEnableRuConsent, TextWrapping = TextWrapping.Wrap },
                Margin = new Thickness(0, 12, 0, 0)
            }.TestId("icom-enable-consent");
            content.Children.Add(consent);
        }

        // The error line stays collapsed until a failed submit, and its assertive live setting
        // makes screen readers announce it.
        var error = Kit.Colored(Kit.Caption("", 8), "Garvora.Brand.Danger.Brush").TestId("icom-enable-error");
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        content.Children.Add(error);

        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.CtrIcTitle, Content = content,
            PrimaryText = PhoneStrings.CtrIsEnable, SecondaryText = PhoneStrings.CtrIcCancel,
            PrimaryTestId = "icom-enable-submit", SecondaryTestId = "icom-enable-cancel",
            IsPrimaryEnabled = consent is null
        }.TestId("icom-enable");

        bool busy = false;
        // Submitting is allowed only when no request is running and any consent box is checked;
        // both checkbox events recompute this.
        bool Can() => !busy && (consent is null || consent.IsChecked == true);
        if (consent is not null)
        {
            consent.Checked += (_, _) => dialog.IsPrimaryEnabled = Can();
            consent.Unchecked += (_, _) => dialog.IsPrimaryEnabled = Can();
        }

        async Task Submit()
        {
            // A null code means success and closes the dialog with true; otherwise the code is
            // shown as text and the button state is recomputed.
            var code = await hub.EnableAsync(consent?.IsChecked == true);
            busy = false;
            if (code is null) dialog.RequestClose(true);
            else
            {
                error.Text = Str(code); error.Visibility = Visibility.Visible;
                dialog.IsPrimaryEnabled = Can();
            }
        }
        // Always returns false so pressing the button never closes the dialog itself; only Submit
        // closes it. Setting busy first makes further presses no-ops until the answer arrives.
        dialog.BeforePrimary = () =>
        {
            if (!Can()) return false;
            busy = true; dialog.IsPrimaryEnabled = false; error.Visibility = Visibility.Collapsed;
            _ = Submit();
            return false;
        };
        return await GarvoraDialogs.ShowAsync(shell, dialog);
    }

    /// <summary>Текст причины; <c>retry</c> — «Повторить» там, где есть что перезапросить.</summary>
    public static async Task IssueAsync(PhoneShell shell, IntercomIssueCard card, string title, Action? retry = null, string testId = "icom-issue")
    {
        var message = GarvoraDialogs.Message(Str(card.TextKey)).TestId("icom-issue-text");
        // A fix is offered only when the card has a fix and a key for it, and a Retry fix also
        // needs a retry callback; with Fix Retry and a null retry, only Close is shown.
        bool fix = card.Fix != IntercomFix.None && card.FixKey is not null
                   && (card.Fix != IntercomFix.Retry || retry is not null);
        var dialog = new GarvoraDialog
        {
            Title = title, Content = message,
            PrimaryText = fix ? Str(card.FixKey!) : PhoneStrings.CtrIcGuestClose,
            SecondaryText = PhoneStrings.CtrIcGuestClose,
            ShowSecondary = fix,
            PrimaryTestId = fix ? "icom-issue-fix" : "icom-issue-close",
            SecondaryTestId = "icom-issue-close"
        }.TestId(testId);
        // Stops when the dialog is dismissed or there is no fix, since the primary button is then
        // just Close.
        if (!await GarvoraDialogs.ShowAsync(shell, dialog) || !fix) return;
        if (card.Fix == IntercomFix.Retry) { retry?.Invoke(); return; }
        // Other fixes map to an admin path for the current place's location; a null path opens
        // nothing.
        var path = IntercomAdmin.PathOf(card.Fix, shell.Host.Intercom?.Place?.LocationId);
        if (path is not null) OpenAdmin(shell, path);
    }
}
