/*
 * Builds the Settings screen as groups of rows, clearing and rebuilding the whole body on every
 * Render. Attach hooks Render to the host's view changes and to the transfer hub's Changed event,
 * and starts a favorites refresh; Detach removes the same two handlers. Render walks the screen's
 * sections. Section drops rows that have a phone-platform exception, maps each remaining test id
 * to a row builder, and wraps some sections specially. The location-switch and sign-out delegates
 * come in through the constructor, and the static helpers handle switching location, disconnecting
 * and applying a language.
 */
using Garvora.Auth;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System.Windows;
using System.Windows.Controls;
namespace VelreVan.Ui.Settings;
/// <summary>
/// Stránka Nastavení: sekce obrazovky vykreslené jako skupiny řádků.
/// </summary>
public sealed class SettingsPage : PhonePage
{
    /// <summary>Předává se stránkám Účet a Moje číslo pro změnu místa.</summary>
    private readonly Func<Task> _switchLocation;
    /// <summary>
    /// Called only after the user confirms sign-out and the page stack has been cleared.
    /// </summary>
    private readonly Func<Task> _signOut;

    public SettingsPage(PhoneShell shell, Func<Task> switchLocation, Func<Task> signOut)
        : base(shell, PhoneScreen.Settings, "settings_screen")
    {
        _switchLocation = switchLocation;
        _signOut = signOut;
    }

    /// <summary>
    /// The hub is looked up from Shell on every access, so Attach and Detach both reach the same
    /// hub instance that XferHub.Of returns for this shell.
    /// </summary>
    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        // These subscriptions must match the removals in Detach exactly. Otherwise a detached page
        // would stay subscribed and keep rebuilding its body.
        Host.ViewChanged += OnViewChanged;
        Xfer.Changed += Render;
        // The refresh is not awaited, so the first Render can run before favorites are loaded. The
        // XFER row is then left out until a later Render.
        _ = Xfer.RefreshFavoritesAsync();
    }
    protected override void Detach()
    {
        Host.ViewChanged -= OnViewChanged;
        Xfer.Changed -= Render;
    }

    /// <summary>
    /// Render is queued on the dispatcher rather than run inside the ViewChanged handler.
    /// </summary>
    private void OnViewChanged() => Dispatcher.BeginInvoke((Action)Render);

    protected override void Render()
    {
        // The body is cleared first so each render replaces the rows instead of appending to them.
        // Sections that build no block are skipped.
        Body.Children.Clear();
        foreach (PhoneScreenSection section in PhoneScreens.Sections(Screen))
        {
            UIElement? block = Section(section);
            if (block is not null) { Body.Children.Add(block); }
        }
    }

    private UIElement? Section(PhoneScreenSection section)
    {
        // Rows that have an exception for the phone platform are filtered out before any UI is
        // built for them.
        List<PhoneScreenItem> live = section.Rows
            .Where(r => PhoneUiModel.Exception(r.TestId, PhoneUiPlatform.Phone) is null).ToList();
        List<UIElement> rows = live.Select(Row).ToList();
        // Spojovací slovník se vkládá za „Nápověda hovoru“, pokud ho sekce sama nemá.
        if (section.Id is "settings_main" && live.All(r => r.TestId != "settings.telLinks"))
        {
            // The index is taken from live, which lines up with rows before the insert. If help is
            // at index 3, the links row goes in at 4. If help is missing (-1), the row is appended
            // at the end.
            int helpIndex = live.FindIndex(r => r.TestId is "settings_call_help");
            rows.Insert(helpIndex < 0 ? rows.Count : helpIndex + 1, TelLinksUi.SettingsRow(Shell));
        }
        // The main and account sections always produce a block, even with no rows. Any other empty
        // section returns null, and Render skips it.
        return section.Id switch
        {
            // Interface (jazyk · vzhled · zvuk) jako samostatná skupina s vlastním nadpisem.
            "settings_interface_group" => new StackPanel
            {
                Children =
                {
                    Kit.GroupLabel(PhoneStrings.SettingsInterface),
                    Kit.Group(section.Id, rows, 0),
                },
            },
            "settings_main" => Kit.Group(section.Id, rows),
            "settings_account" => Account(section.Id, rows),
            _ => rows.Count > 0 ? Kit.Group(section.Id, rows) : null,
        };
    }

    /// <summary>
    /// Test ids without a case map to null. The desk-phones case also falls through to null when no
    /// account is signed in.
    /// </summary>
    private UIElement? Row(PhoneScreenItem r) => r.TestId switch
    {
        "settings.language" => Kit.NavRow(
            PhoneStrings.LangTitle, LanguagePage.CurrentLabel(Host), PhoneUiElements.Id(PhoneUiElement.SettingsLanguageScreen),
            () => Open(new LanguagePage(Shell)),
            target: t => LanguageFlag.WithText(LanguagePage.CurrentTag(Host), t)),

        "global.viewButton" => Kit.NavRow(
            PhoneStrings.ViewButton, ViewSummary(), PhoneUiElements.Id(PhoneUiElement.HomeViewButton),
            () => Open(new ViewPage(Shell))),

        "settings_sound" => Kit.NavRow(
            PhoneStrings.SoundAndNotifications, null, "settings_sound",
            () => Open(new SoundPage(Shell))),

        "settings_my_number" => Kit.NavRow(
            PhoneStrings.MyWorkNumber, MyNumberSummary(), "settings_my_number",
            () => Open(new MyNumberPage(Shell, _switchLocation))),

        "dial.defaultLine" => PhoneShellFeatures.Features(Shell).DefaultLineRow(),

        "settings_my_groups" => Kit.NavRow(
            PhoneStrings.MyGroups, null, "settings_my_groups",
            () => Open(new MyGroupsPage(Shell))),

        // Mé stolní telefony — jen u přihlášeného účtu.
        "settings_my_desk_phones" when Host.Connector.Account is not null => Kit.NavRow(
            PhoneStrings.DphTitle, PhoneStrings.DphSettingsHint,
            "settings_my_desk_phones",
            () => Open(new MyDeskPhonesPage(Shell))),

        "settings.transferFavorites" => TransferFavoritesRow(),

        "settings_call_help" => Kit.NavRow(
            PhoneStrings.CallHelp, null, "settings_call_help",
            () => Open(new CallHelpPage(Shell))),
        "settings.telLinks" => TelLinksUi.SettingsRow(Shell),

        "global.aiConsent" => AiConsentUi.SettingRow(Shell, Render),
        "settings_about" => Kit.NavRow(
            PhoneStrings.AboutApp, PhoneStrings.AppVersion(Program.Version),
            "settings_about",
            () => Open(new AboutPage(Shell))),

        // Účet má vlastní obrazovku.
        "account.screen" => Kit.NavRow(
            PhoneStrings.SsAccountTitle, null, "account.screen",
            () => Open(new AccountPage(Shell, _switchLocation))),

        "sign_out" => SignOutRow(),

        _ => null,
    };

    // ----------------------------------------------------------------- XFER

    /// <summary>Řádek „XFER Monitor“: při skrytých nebo nenačtených oblíbených nevzniká;
    /// souhrn = počet oblíbených, jinak „nenastaveno“.</summary>
    private UIElement? TransferFavoritesRow()
    {
        XferHub x = Xfer;
        // A missing repository, or one marked Hidden, ends here with no row.
        if (x.Favorites is not { Hidden: false } repo) { return null; }
        TransferFavoritesList? list = repo.List;
        if (list is null) { return null; }
        // With 3 favorites the summary is XfCount(3). An empty list shows XfNotSet instead.
        string summary = list.Items.Count > 0
            ? PhoneStrings.XfCount(list.Items.Count)
            : PhoneStrings.XfNotSet;
        return Kit.NavRow(PhoneStrings.XfTitle, summary,
            PhoneUiElements.Id(PhoneUiElement.SettingsTransferFavorites),
            () => Open(new TransferFavoritesPage(Shell)));
    }

    // ----------------------------------------------------------------- Účet (info)

    private UIElement Account(string id, IReadOnlyList<UIElement> rows)
    {
        // Informační řádek účtu předchází řádkům sekce.
        PhoneDeviceAccount? a = Host.Connector.Account;
        // Display name and location are joined with " · ", and empty parts are skipped. Both
        // present gives "Name · Place", and only one present gives just that value.
        StackPanel info = Kit.InfoRow(PhoneStrings.AppAccountTitle,
            a is null ? PhoneStrings.AppNotSignedIn
            : PhoneStrings.AppSignedInAs(string.Join(" · ", new[] { a.DisplayName, a.LocationName }
                .Where(s => !string.IsNullOrEmpty(s)))));
        return new StackPanel
        {
            Children =
            {
                Kit.Group(id, [info, .. rows]),
            },
        };
    }

    private UIElement SignOutRow()
    {
        // Během hovoru je odhlášení zakázané, ne skryté.
        bool inCall = Host.Engine?.Calls.Any(c => c.IsActive) ?? false;
        Button button = Kit.TextButton(PhoneStrings.SignOut, "sign_out", async () =>
        {
            // Dialog uvádí e-mail účtu a místa linek; potvrzení se vyžaduje vždy.
            string? e = null;
            // If the email lookup fails, the error is logged and the dialog still appears with an
            // empty email.
            try { e = await Host.Auth.Sessions.CurrentEmailAsync(); }
            catch (Exception ex) { GarvoraLog.Warn("Sign-out", "CurrentEmail", ex); }
            string je = e ?? "";
            // Location names of all lines are joined with ", ", and empty names are dropped.
            string jm = string.Join(", ", Host.Connector.Lines
                .Select(l => l.LocationName)
                .Where(n => !string.IsNullOrEmpty(n)));
            // With no place names, the message variant that omits places is used.
            string bi = string.IsNullOrEmpty(jm)
                ? PhoneStrings.SignOutEffectNoPlaces(je)
                : PhoneStrings.SignOutEffect(je, jm);
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell,
                    PhoneStrings.SignOutConfirm, bi, PhoneStrings.SignOut,
                    "sign_out_confirm"))
            { return; }
            // The page stack is emptied before the sign-out delegate runs, in the same order as
            // SwitchLocationAsync.
            Shell.Pages.PopAll();
            await _signOut();
        });
        button.IsEnabled = !inCall;
        button.Margin = new Thickness(0);
        button.Padding = new Thickness(16, 6, 12, 6);
        button.MinHeight = PhoneTokens.TouchMin;
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        button.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");

        // During a call, a caption telling the user to end the call first is shown under the
        // disabled button.
        if (!inCall) { return button; }
        var stack = new StackPanel();
        stack.Children.Add(button);
        TextBlock caption = Kit.Caption(PhoneStrings.EndCallFirst);
        caption.Margin = new Thickness(16, 0, 16, 8);
        stack.Children.Add(caption);
        return stack;
    }

    private string ViewSummary()
    {
        PhoneUiPrefs c = Shell.View;
        // The label comes from the preset's string key. A customized view wraps it, e.g.
        // CustomizedByYou(label).
        string fromList = PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(c.Preset));
        return c.IsCustomized ? PhoneStrings.CustomizedByYou(fromList) : fromList;
    }

    /// <summary>Souhrn sekce „Moje číslo“: vnitřní číslo a název místa; chybějící části se vynechají.</summary>
    private string? MyNumberSummary()
    {
        PhoneDeviceAccount? a = Host.Connector.Account;
        // The shell's extension is preferred, and the account's extension is the fallback.
        // Extension 204 at location "Office" gives "InternalNumber(204) · Office". With neither,
        // the method returns null and the row shows no summary.
        var parts = new[] { (Shell.Data.Extension?.Extension ?? a?.Extension) is { } ext ? PhoneStrings.InternalNumber(ext) : null, a?.LocationName };
        List<string> present = parts.Where(s => !string.IsNullOrEmpty(s)).ToList()!;
        return present.Count > 0 ? string.Join(" · ", present) : null;
    }

    /// <summary>Změna místa: zásobník stránek se zahodí a pak se místo přepne.</summary>
    internal static async Task SwitchLocationAsync(PhoneShell shell, Func<Task> switchLocation)
    {
        // The page stack is dropped before the switch so no page from the old location stays open.
        shell.Pages.PopAll();
        await switchLocation();
    }

    /// <summary>Odpojí tento telefon od místa: během hovoru jen upozorní, jinak se po
    /// potvrzení zahodí zásobník stránek a telefon se odpojí.</summary>
    internal static async Task DisconnectThisAsync(PhoneShell shell, Func<Task> disconnect)
    {
        // With an active call, the user only sees a toast; no dialog is shown and nothing is
        // disconnected.
        if (shell.Host.Engine?.HasActiveCalls ?? false)
        {
            GarvoraToasts.Show(shell, PhoneStrings.EndCallFirst); return;
        }
        PhoneDeviceAccount? a = shell.Host.Connector.Account;
        // Without a signed-in account there is no place to disconnect from, so nothing happens.
        if (a is null) { return; }
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(shell,
                PhoneStrings.DisconnectFromPlace(a.LocationName),
                PhoneStrings.DisconnectFromPlaceEffect(a.LocationName), PhoneStrings.AppDisconnect))
        { return; }
        shell.Pages.PopAll();
        await disconnect();
    }

    internal static void ApplyLanguage(PhoneHost host, string code)
    {
        // The choice is stored in the host prefs, then the theme is reapplied with a copy of its
        // preferences that carries the new language.
        host.Prefs.Language = code;
        GarvoraTheme.Apply(GarvoraTheme.Preferences with { Language = code });
    }
}
