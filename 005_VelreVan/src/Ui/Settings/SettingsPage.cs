/*
 * Builds the phone settings screen from the sections and rows that PhoneScreens lists for this
 * screen, dropping rows marked as exceptions on Windows and turning each remaining row id into a
 * control. Attach subscribes to view changes and to the transfer hub's Changed event; either one
 * rebuilds the whole body. A few rows are added in code when the screen list lacks them. The
 * static helpers at the end switch location, disconnect from a place and apply a language; the
 * first two close every pushed page before running their callback.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace VelreVan.Ui.Settings;

public sealed class SettingsPage(
    PhoneShell shell,
    Func<Task> switchLocation,
    Func<Task> signOut) : PhonePage(shell, PhoneScreen.Settings, "settings_screen")
{
    /// <summary>
    /// Kept so the account and work-number pages can be given the same switch-location and sign-out
    /// actions this page received.
    /// </summary>
    private readonly Func<Task> _switchLocation = switchLocation;
    private readonly Func<Task> _signOut = signOut;

    /// <summary>
    /// Looked up from the shell on each access rather than stored in a field.
    /// </summary>
    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        // Each handler added here is removed in Detach; a handler left attached would keep this
        // page reachable from the host and the hub.
        Host.ViewChanged += OnViewChanged;
        Xfer.Changed += Render;
        // The refresh is started without being awaited, so attaching does not wait for it.
        _ = Xfer.RefreshFavoritesAsync();
    }

    protected override void Detach()
    {
        Host.ViewChanged -= OnViewChanged;
        Xfer.Changed -= Render;
    }

    /// <summary>
    /// Queues Render on this page's dispatcher rather than rendering inside the ViewChanged
    /// handler.
    /// </summary>
    private void OnViewChanged() => Dispatcher.BeginInvoke(new Action(Render));

    protected override void Render()
    {
        // The body is rebuilt from scratch each time; a section for which Section returns null
        // adds nothing.
        Body.Children.Clear();
        foreach (var section in PhoneScreens.Sections(Screen))
        {
            var block = Section(section);
            if (block is not null) Body.Children.Add(block);
        }
    }

    private UIElement? Section(PhoneScreenSection section)
    {
        List<PhoneScreenItem> rows = section.Rows
            .Where(r => PhoneUiModel.Exception(r.TestId, PhoneUiPlatform.Windows) is null)
            .ToList();
        // Row may return null, so children has one entry for each row and the indexes of rows and
        // children match at this point.
        List<UIElement> children = rows.Select(Row).ToList();
        // Adds the tel-links row when the screen list does not name it, placing it just after call
        // help. For example, rows [sound, call_help, about] give callHelp = 1, so it is inserted
        // at 2; with no call-help row it goes last.
        if (section.Id == "settings_main" && rows.All(r => r.TestId != "settings.telLinks"))
        {
            int callHelp = rows.FindIndex(r => r.TestId == "settings_call_help");
            children.Insert(callHelp < 0 ? children.Count : callHelp + 1, TelLinksUi.SettingsRow(Shell));
        }
        // The outbox row is built from a made-up item; Row returns null when no account is signed
        // in, and then nothing is inserted.
        if (section.Id == "settings_main" && rows.All(r => r.TestId != "settings_outbox"))
            if (Row(new("settings_outbox", "nav", "obxTitle", null))
                    is { } outboxRow)
            {
                int groups = rows.FindIndex(r => r.TestId == "settings_my_groups");
                children.Insert(groups < 0 ? children.Count : groups + 1, outboxRow);
            }
        // Applies to any section, not only settings_main: the P2P row goes straight after the SIP
        // lines row when P2P is not already listed.
        int sipLines = rows.FindIndex(r => r.TestId == "settings.sipLines");
        if (sipLines >= 0 && rows.All(r => r.TestId != "settings.p2p"))
            children.Insert(sipLines + 1, VelreVan.Ui.P2p.P2pUi.SettingsRow(Host, p => Shell.Pages.Push(p)));
        // The interface, main and account sections are always shown, even with no rows; any other
        // section disappears when it has none.
        return section.Id switch
        {
            "settings_interface_group" => new StackPanel { Children =
            {
                Kit.GroupLabel(PhoneStrings.SettingsInterface, 0),
                Kit.Group(section.Id, children, 0),
            }},
            "settings_main" => Kit.Group(section.Id, children),
            "settings_account" => Account(section.Id, children),
            // The remaining sections only render when they have rows.
            _ when children.Count == 0 => null,
            _ => Kit.Group(section.Id, children),
        };
    }

    /// <summary>
    /// Maps a row id to its control; an unknown id gives null. The outbox, desk phones and
    /// open-on-answer rows also give null while no account is signed in.
    /// </summary>
    private UIElement? Row(PhoneScreenItem r) => r.TestId switch
    {
        "settings.language" => Kit.NavRow(PhoneStrings.LangTitle, LanguagePage.CurrentLabel(Host),
            PhoneUiElements.Id(PhoneUiElement.SettingsLanguage), () => Open(new LanguagePage(Shell)),
            trailing: t => LanguageFlag.WithText(LanguagePage.CurrentTag(Host), t)),
        "global.viewButton" => Kit.NavRow(PhoneStrings.ViewButton, ViewSummary(),
            PhoneUiElements.Id(PhoneUiElement.GlobalViewButton),
            () => Open(new ViewPage(Shell))),
        "settings.gestures" => Kit.NavRow(PhoneStrings.SaGestures, null,
            PhoneUiElements.Id(PhoneUiElement.SettingsGestures),
            () => Open(new GesturesPage(Host))),
        "settings.sipLines" => Kit.NavRow(PhoneStrings.SaLinesTitle, SipLinesSummary(),
            PhoneUiElements.Id(PhoneUiElement.SettingsSipLines), () => Open(new SipLinesPage(Host))),
        "settings_sound" => Kit.NavRow(PhoneStrings.SoundAndNotifications, null,
            "settings_sound", () => Open(new SoundPage(Shell))),
        "settings_my_number" => Kit.NavRow(PhoneStrings.MyWorkNumber, MyNumberSummary(),
            "settings_my_number", () => Open(new MyNumberPage(Shell, _switchLocation))),
        "dial.defaultLine" => PhoneShellFeatures.Features(Shell).DefaultLineRow(),
        "settings_my_groups" => Kit.NavRow(PhoneStrings.MyGroups, null, "settings_my_groups",
            () => Open(new MyGroupsPage(Shell))),
        "settings_outbox" => Host.Connector.Account is null ? null : Kit.NavRow(PhoneStrings.ObxTitle, OutboxSummary(),
            "settings_outbox", () => Shell.Pages.Push(new OutboxPage(Shell))),
        "settings_my_desk_phones" => Host.Connector.Account is null ? null : Kit.NavRow(PhoneStrings.DphTitle, PhoneStrings.DphSettingsHint,
            "settings_my_desk_phones", () => Open(new MyDeskPhonesPage(Shell))),
        "settings.transferFavorites" => TransferFavoritesRow(),
        "settings.openClientOnAnswer" => Host.Connector.Account is null ? null : Kit.SwitchRow(PhoneStrings.IncOpenOnAnswer,
            PhoneStrings.IncOpenOnAnswerHint, Host.Prefs.OpenClientOnAnswer,
            PhoneUiElements.Id(PhoneUiElement.SettingsOpenClientOnAnswer), on => Host.Prefs.OpenClientOnAnswer = on),
        "settings_call_help" => Kit.NavRow(PhoneStrings.CallHelp, null, "settings_call_help",
            () => Open(new CallHelpPage(Shell))),
        "settings.telLinks" => TelLinksUi.SettingsRow(Shell),
        "global.aiConsent" => AiConsentUi.SettingRow(Shell, Render),
        "settings_about" => Kit.NavRow(PhoneStrings.AboutApp, PhoneStrings.AppVersion(Program.Version),
            "settings_about", () => Open(new AboutPage(Shell))),
        "account.screen" => Kit.NavRow(PhoneStrings.SsAccountTitle, null, "account.screen",
            () => Open(new AccountPage(Shell, _switchLocation, _signOut))),
        "sign_out" => SignOutRow(),
        _ => null,
    };

    private string? SipLinesSummary()
    {
        // With no local lines the subtitle asks the user to add one; otherwise it shows the
        // line-count text.
        IReadOnlyList<LocalLineView> lines = Host.Local.States;
        return lines.Count == 0 ? PhoneStrings.SaLinesAdd : SipLineText.Count(lines);
    }

    private string? OutboxSummary()
    {
        // Rejected items take priority over waiting ones. For example, 2 rejected and 5 waiting
        // show the attention count for 2; none of either gives no subtitle.
        int failed = Shell.Data.Pending.Count(a => a.Rejected);
        if (failed > 0) return PhoneStrings.ObxAttentionCount(failed);
        int waiting = OutboxPage.Count(Shell);
        return waiting > 0 ? PhoneStrings.ObxWaitingCount(waiting) : null;
    }

    private UIElement? TransferFavoritesRow()
    {
        // The row is omitted when there are no favorites, when they are hidden or when they have
        // no list.
        if (Xfer.Favorites is not { Hidden: false, List: { } list }) return null;
        string label = list.Items.Count > 0 ? PhoneStrings.XfCount(list.Items.Count) : PhoneStrings.XfNotSet;
        return Kit.NavRow(PhoneStrings.XfTitle, label, PhoneUiElements.Id(PhoneUiElement.SettingsTransferFavorites),
            () => Open(new TransferFavoritesPage(Shell)));
    }

    private UIElement Account(string id, IReadOnlyList<UIElement> rows)
    {
        var account = Host.Connector.Account;
        // Joins the display name and location with " · " and skips empty parts, so a name with no
        // location shows only the name.
        var head = Kit.InfoRow(PhoneStrings.AppAccountTitle,
            account is null ? PhoneStrings.AppNotSignedIn
            : PhoneStrings.AppSignedInAs(string.Join(" · ", new[] { account.DisplayName, account.LocationName }
                .Where(s => !string.IsNullOrEmpty(s)))));
        // The header row comes first, ahead of the section's own rows, in the same group.
        return new StackPanel { Children = { Kit.Group(id, [head, .. rows]) } };
    }

    private UIElement SignOutRow()
    {
        // A null engine counts as not busy; any active call disables sign-out.
        bool busy = Host.Engine?.Calls.Any(c => c.IsActive) == true;
        bool multi = Host.MultiBrand;
        var button = Kit.TextButton(multi ? PhoneStrings.MbSignOutAll : PhoneStrings.SignOut, "sign_out", async () =>
        {
            string? email = null;
            // A failed email lookup is ignored, and the name falls back to an empty string.
            try { email = await Host.Auth.Sessions.CurrentEmailAsync(); } catch { }
            string name = email ?? "";
            // Lists the location names of the connector's lines, leaving out empty ones; with
            // none, the message without places is used.
            string logins = string.Join(", ",
                Host.Connector.Lines.Select(l => l.LocationName).Where(n => !string.IsNullOrEmpty(n)));
            var effect = string.IsNullOrEmpty(logins) ? PhoneStrings.SignOutEffectNoPlaces(name)
                : PhoneStrings.SignOutEffect(name, logins);
            // In multi-brand mode the sign-out-all confirmation text is placed above the effect
            // text.
            if (multi) effect = $"{PhoneStrings.MbSignOutAllConfirm}\n\n{effect}";
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell,
                    PhoneStrings.SignOutConfirm, effect, PhoneStrings.SignOut, "sign_out_confirm")) return;
            // Runs only after confirmation; pages are popped before the sign-out callback is
            // awaited.
            Shell.Pages.PopAll();
            await _signOut();
        });
        button.IsEnabled = !busy;
        button.Margin = new(0); button.Padding = new(16, 6, 12, 6); button.MinHeight = 56;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // When calls are active, a caption asking to end the call first is stacked under the
        // disabled button.
        if (!busy) return button;
        var caption = Kit.Caption(PhoneStrings.EndCallFirst);
        caption.Margin = new(16, 0, 16, 8);
        return new StackPanel { Children =
        {
            button,
            caption,
        }};
    }

    private string ViewSummary()
    {
        PhoneUiPrefs p = Shell.View;
        // The preset label comes from the string table by the preset's key, and is wrapped in the
        // customized wording when the user has changed the view.
        string preset = PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(p.Preset));
        return p.IsCustomized ? PhoneStrings.CustomizedByYou(preset) : preset;
    }

    private string? MyNumberSummary()
    {
        var account = Host.Connector.Account;
        // The shell data's extension wins over the account's. For example, extension 204 at
        // location Main gives the internal-number text for 204, then " · Main".
        string? number = Shell.Data.Extension?.Extension ?? account?.Extension;
        var yes = new[] { number is null ? null : PhoneStrings.InternalNumber(number), account?.LocationName }
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        return yes.Count > 0 ? string.Join(" · ", yes) : null;
    }

    /// <summary>
    /// Closes every pushed page before awaiting the switch, so no page stays open during it.
    /// </summary>
    internal static async Task SwitchLocationAsync(PhoneShell shell, Func<Task> switchLocation)
    {
        shell.Pages.PopAll();
        await switchLocation();
    }

    internal static async Task DisconnectThisAsync(PhoneShell shell, Func<Task> disconnect)
    {
        // With calls active, only a toast is shown; with no account, nothing happens; otherwise
        // the user must confirm first.
        if (shell.Host.Engine?.HasActiveCalls == true) { GarvoraToasts.Show(shell, PhoneStrings.EndCallFirst); return; }
        var account = shell.Host.Connector.Account;
        if (account is null) return;
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(shell,
                PhoneStrings.DisconnectFromPlace(account.LocationName),
                PhoneStrings.DisconnectFromPlaceEffect(account.LocationName), PhoneStrings.AppDisconnect, null)) return;
        shell.Pages.PopAll();
        await disconnect();
    }

    internal static void ApplyLanguage(PhoneHost host, string code)
    {
        host.Prefs.Language = code;
        // Stores the code in the host preferences and reapplies the theme with a copy of the
        // current preferences whose Language is replaced.
        GarvoraTheme.Apply(GarvoraTheme.Preferences with { Language = code });
    }
}
