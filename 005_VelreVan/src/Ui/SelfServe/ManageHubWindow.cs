using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage;
using VelreVan.SelfServe;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

// Self-serve → the org-admin web, as ONE 52-wide column:
//   (1) OPTIONAL telephony context ABOVE the column (read-only),
//   (2) the ordered action rows — setup wizard, Account & security, Team — each opening the
//       SELF-SERVE MANAGE URL: the web app itself, NOT an in-app pane.
// No context or no call capability → one generic revoked notice. No context available → the
// unavailable notice with a retry. Screen reader: the title is the window name (SsWindow),
// every row is a named button.
internal sealed class ManageHubWindow : SsWindow
{
    public ManageHubWindow(PbxHub hub) : base(hub, SsText.T("ssManageTitle"), 440, 560)
    {
        Body.TestId("pbx.manage.screen");
        Loaded += (_, _) => LoadAsync();
        // Re-resolve on the visible-again edge only, so the view reflects a just-finished web
        // change; the initial Loaded load must not double-fetch (one per open).
        Activated += (_, _) =>
        {
            // _attempt is zero until the first Loaded load has started, so the Activated event
            // raised as the window first opens never starts a second fetch.
            if (IsLoaded && _attempt > 0)
            {
                LoadAsync();
            }
        };
    }

    // The screen's whole filter: the entries visible on the manage screen that have a web route.
    public static IReadOnlyList<PhoneSsEntry> HubEntries(PhoneSsContext? context) =>
        context is not null
            ? PhoneSsEntry.VisibleOn(PhoneSsScreen.Manage, context).Where(WebEntries.ContainsKey).ToList()
            : new List<PhoneSsEntry>();

    // Hub entry → web surface. `section` is the optional section scrolled to ("team").
    public static readonly IReadOnlyDictionary<PhoneSsEntry, (ManagePurpose purpose, string? section)>
        WebEntries = new Dictionary<PhoneSsEntry, (ManagePurpose, string?)>
        {
            [PhoneSsEntry.ManageWizard] = (ManagePurpose.Setup, null),
            // The Account & Security entry opens the same manage page as Team, not the wizard.
            [PhoneSsEntry.ManageSettings] = (ManagePurpose.Manage, null),
            [PhoneSsEntry.ManageTeam] = (ManagePurpose.Manage, "team"),
        };

    private int _attempt;

    private async Task LoadAsync()
    {
        // Each load takes a new sequence number; a reply that arrives after a later load (retry or
        // re-activation) has started is dropped at the check below, so only the newest fetch ever
        // paints the body.
        var attempt = ++_attempt;
        Body.Children.Clear();
        Body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        var result = await Hub.FetchAsync();
        // A newer LoadAsync began while this one awaited; leaving now keeps a stale result from
        // replacing the newer spinner or rows.
        if (attempt != _attempt) return;
        Body.Children.Clear();
        if (result is PhoneContextResult.Unavailable)
        {
            var panel = new StackPanel();
            panel.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body"));
            // Never a dead end: the owner retries in place.
            var retry = RetryButton("manage-retry", () => LoadAsync());
            retry.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(retry);
            Body.Children.Add(panel.TestId(PhoneUiElements.Id(PhoneUiElement.ManageUnavailable)));
            // The retry button takes focus so a keyboard or screen-reader user lands on the only
            // action on the screen.
            retry.Focus();
            return;
        }
        var context = result.ContextOrNull;
        // A missing context and a context without the call capability both get the same revoked
        // notice, with no retry offered.
        if (context is null || !context.Has(PhoneSsCapability.Read))
        {
            Body.Children.Add(
                Kit.Text(SsText.T("ssManageRevoked"), "Garvora.Text.Body").TestId("manage-revoked"));
            return;
        }
        // (1) Optional telephony context above the column.
        if (context.Pbx is { } pbx)
        {
            var context_ = new StackPanel();
            context_.Children.Add(Kit.Text(SsText.T(pbx.LabelKey), "Garvora.Text.Section"));
            context_.Children.Add(Kit.Caption(SsText.T(pbx.HintKey)));
            Body.Children.Add(Kit.Card(context_, 0));
        }
        // Read-only notice above the column.
        if (!context.Has(PhoneSsCapability.Write))
        {
            // Rows are still built when this notice shows; the notice only tells the owner the
            // context is read-only.
            Body.Children.Add(Kit.Caption(SsText.T("ssManageReadOnly"), top: 12));
        }
        // (2) The ordered jobs: wizard, Account & Security, Team — each a web handoff.
        Button? first = null;
        // Rows follow the order that VisibleOn returns; entries without a web route in WebEntries
        // are already filtered out, so the lookup below always finds a key.
        foreach (var entry in HubEntries(context))
        {
            var (purpose, section) = WebEntries[entry];
            string label;
            string testId;
            if (entry == PhoneSsEntry.ManageWizard)
            {
                label = SsText.T("ssWizardTitle");
                testId = PhoneUiElements.Id(PhoneUiElement.ManageWizard);
            }
            else if (entry == PhoneSsEntry.ManageTeam)
            {
                label = SsText.T("ssTeamTitle");
                testId = PhoneUiElements.Id(PhoneUiElement.ManageTeam);
            }
            else
            {
                // ssSettingsTitle is the relabeled "Account & Security".
                label = SsText.T("ssSettingsTitle");
                testId = PhoneUiElements.Id(PhoneUiElement.ManageSettings);
            }
            var row = EntryRow(label, testId, () => Hub.OpenManageWeb(purpose, section));
            // Only the first row built is kept, so focus goes to the top action once the column is
            // filled.
            first ??= row;
            Body.Children.Add(row);
        }
        // With no visible entries first stays null and nothing takes focus.
        first?.Focus();
    }

    // One full-width entry row on the ONE column (52 minimum height, 16/8 padding):
    // title flush left, chevron right = "opens a page".
    private static Button EntryRow(string label, string testId, Action open)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Kit.Text(label, "Garvora.Text.Section"));
        var chevron = Kit.Text("›", "Garvora.Text.Section");
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        var button = new Button
        {
            Content = grid,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            MinHeight = 52,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The automation name is set to the label alone, so the chevron glyph in the content is
        // not read out.
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        button.Click += (_, _) => open();
        return button.TestId(testId);
    }
}
