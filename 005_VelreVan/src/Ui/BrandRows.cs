using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Discovery;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The multi-brand rows: one header per brand with its shared
/// status line, the inline sign-in and reconnect controls, the limit
/// caption, the consent footer and the hub's single caption line. Every
/// control gets its automation id through <see cref="Anchor"/>, so a
/// test run can reach each brand's own control by name.</summary>
internal static class BrandRows
{
    /// <summary>The ONE id rule for the brand controls: the per-brand
    /// anchors carry the brand as their suffix, the fixed ones are plain
    /// constants, and every other element falls back to
    /// <see cref="PhoneUiElements"/>.</summary>
    public static string Anchor(PhoneUiElement e, string? brand = null) => e switch
    {
        PhoneUiElement.PlacesBrandGroup => "places-brand-" + brand,
        PhoneUiElement.PlacesBrandStatus => "places-brand-status-" + brand,
        PhoneUiElement.PlacesLimit => "places-limit",
        PhoneUiElement.PlacesRuConsent => "places-ru-consent",
        PhoneUiElement.IncomingBrand => "incoming-brand",
        PhoneUiElement.CallBrand => "call-brand",
        PhoneUiElement.AccountBrands => brand == null ? "account-brands" : "account-brand-" + brand,
        PhoneUiElement.AccountBrandDisconnect => "account-brand-disconnect-" + brand,
        PhoneUiElement.AccountBrandReconnect => "account-brand-reconnect-" + brand,
        PhoneUiElement.AccountSignOutAll => "account-sign-out-all",
        _ => PhoneUiElements.Id(e)
    };

    /// <summary>One brand's status line: the searching text while the
    /// search runs and this brand has not been found yet, otherwise the
    /// words for its outcome; null when there is nothing to show.</summary>
    public static string? StatusText(BrandOutcome? o, bool searching) => searching && o?.Status != BrandStatus.Connected
            ? PhoneStrings.MbStatusSearching
            : o?.Status switch
            {
                BrandStatus.NoPlaces => PhoneStrings.MbStatusNoPlaces,
                BrandStatus.NoAccount => PhoneStrings.MbStatusNoAccount,
                BrandStatus.NeedsSignIn => PhoneStrings.MbStatusNeedsSignin,
                BrandStatus.LinkRequired => PhoneStrings.MbStatusLinkRequired(o.Brand),
                BrandStatus.Error => PhoneStrings.MbStatusError,
                BrandStatus.Disconnected => PhoneStrings.MbBrandDisconnected(o.Brand),
                _ => null
            };

    /// <summary>A brand block header: the name, the shared status line
    /// (<see cref="StatusText"/>) under it, the inline sign-in when it is
    /// offered, and a Reconnect button for a <c>Disconnected</c> outcome.
    /// Neither control is shown while a search runs.</summary>
    public static UIElement Header(string brand, BrandOutcome? o, bool searching, Func<string, string, Task<BrandSignIn>>? signIn = null, Func<string, Task>? reconnect = null)
    {
        // The brand block header. It carries the status text as its name, the status line, and the
        // sign-in and Reconnect controls when they are offered.
        StackPanel stack = new() { Margin = new Thickness(0, 18, 0, 0) };
        TextBlock name = Kit.Label(brand).TestId(Anchor(PhoneUiElement.PlacesBrandGroup, brand));
        stack.Children.Add(name);
        string? text = StatusText(o, searching);
        if (text != null)
        {
            TextBlock status = Kit.Caption(text).TestId(Anchor(PhoneUiElement.PlacesBrandStatus, brand));
            // Coloured only outside a search, because during a search the line shows the searching
            // words even for a brand whose outcome is Error.
            if (o?.Status == BrandStatus.Error && !searching)
                Kit.Colored(status, "Garvora.Brand.Danger.Brush");
            stack.Children.Add(status);
        }
        // The block's whole text for a screen reader, its layout
        // untouched — one announcement, not two.
        AutomationProperties.SetName(name, text == null ? brand : brand + " · " + text);
        // The brand is bound here, so the form's submit takes only the password.
        if (signIn != null && !searching && BrandHub.SignInOffered(o))
            stack.Children.Add(SignIn(brand, pw => signIn(brand, pw)));
        if (reconnect != null && !searching && o?.Status == BrandStatus.Disconnected)
            stack.Children.Add(Reconnect(brand, reconnect, "places-brand-reconnect-" + brand));
        return stack;
    }

    /// <summary>A Reconnect button: fires the given action, then disables
    /// itself so a reconnect in flight is not started twice.</summary>
    public static Button Reconnect(string brand, Func<string, Task> reconnect, string testId)
    {
        // Declared before assignment so the click lambda can capture the button itself.
        Button b = null!;
        b = Kit.TextButton(PhoneStrings.MbBrandReconnect, testId, () =>
        {
            // Disabled before the action runs, and nothing here enables it again. The returned
            // task is not awaited.
            b.IsEnabled = false;
            reconnect(brand);
        });
        return b;
    }

    /// <summary>The inline sign-in: one "Sign in" text button opening a
    /// password-only form (the company is the brand, so there is nothing
    /// to type but the password); Enter submits. A good password clears
    /// and hides the form; any other outcome shows its words under the
    /// field. <paramref name="prefix"/> starts every test id of the
    /// form.</summary>
    public static FrameworkElement SignIn(string brand, Func<string, Task<BrandSignIn>> submit, string prefix = "places-brand-signin")
    {
        StackPanel root = new();
        StackPanel form = new() { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        PasswordBox pw = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) }.TestId(prefix + "-password");
        AutomationProperties.SetName(pw, PhoneStrings.AppPassword);
        TextBlock error = Kit.Colored(Kit.Caption("", top: 4), "Garvora.Brand.Danger.Brush").TestId(prefix + "-error");
        error.Visibility = Visibility.Collapsed;
        // Both lambdas below refer to these buttons, so they are declared before either is built.
        Button open = null!, go = null!;
        // Blocks a second submit from Enter or the button while one is still awaiting its result.
        bool busy = false;

        async Task DoSubmit()
        {
            string pass = pw.Password;
            // An empty password does nothing. No error is shown and the button stays as it is.
            if (busy || pass.Length == 0) return;
            busy = true;
            go.IsEnabled = false;
            go.Content = PhoneStrings.AppSigningIn;
            error.Visibility = Visibility.Collapsed;
            BrandSignIn r;
            try { r = await submit(pass); }
            catch (Exception ex) when (ex is not OperationCanceledException) { r = BrandSignIn.Error; }
            // The button is restored before the result is checked, so the form is usable again
            // after any outcome.
            busy = false;
            go.IsEnabled = true;
            go.Content = PhoneStrings.AppSignIn;
            if (r == BrandSignIn.Ok)
            {
                // On success the password is cleared and the form hidden. The open button stays
                // collapsed from when the form was opened.
                pw.Password = "";
                form.Visibility = Visibility.Collapsed;
                return;
            }
            // Only BadCredentials and NoSession get their own words; every other result shows
            // MbStatusError.
            error.Text = r == BrandSignIn.WrongPassword ? PhoneStrings.AppBadCredentials
                : r == BrandSignIn.NoAccount ? PhoneStrings.MbStatusNoAccount : PhoneStrings.MbStatusError;
            // The name is reset to the new words so a screen reader announces them, not a stale
            // error.
            AutomationProperties.SetName(error, error.Text);
            error.Visibility = Visibility.Visible;
        }

        open = Kit.TextButton(PhoneStrings.AppSignIn, prefix + "-" + brand, () =>
        {
            form.Visibility = Visibility.Visible;
            open.Visibility = Visibility.Collapsed;
            pw.Focus();
        });
        open.HorizontalAlignment = HorizontalAlignment.Left;
        // The task is discarded; DoSubmit already catches every failure except cancellation.
        go = Kit.Button(PhoneStrings.AppSignIn, primary: true, testId: prefix + "-submit", onClick: () => _ = DoSubmit());
        go.HorizontalAlignment = HorizontalAlignment.Left;
        go.Margin = new Thickness(0, 8, 0, 0);
        pw.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) _ = DoSubmit(); };

        form.Children.Add(pw);
        form.Children.Add(error);
        form.Children.Add(go);
        root.Children.Add(open);
        root.Children.Add(form);
        return root;
    }

    /// <summary>The "N places on · M" caption (MbPlacesLimit, both counts),
    /// anchored as the limit element.</summary>
    public static UIElement Limit(int on, int total) =>
        Kit.Caption(PhoneStrings.MbPlacesLimit(on, total), top: 8).TestId(Anchor(PhoneUiElement.PlacesLimit));

    /// <summary>The consent footer: MbConsentQuestion with the brands'
    /// names joined into it, MbConsentHint under it, and a Yes button /
    /// No text button row.</summary>
    public static UIElement Consent(IReadOnlyList<string> brands, Action yes, Action no)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 12, 0, 0) };
        // The brands are joined with ", ", so ["A", "B"] becomes "A, B" inside the question.
        panel.Children.Add(Kit.Text(PhoneStrings.MbConsentQuestion(string.Join(", ", brands)), "Garvora.Text.Body").TestId(Anchor(PhoneUiElement.PlacesRuConsent)));
        panel.Children.Add(Kit.Caption(PhoneStrings.MbConsentHint, top: 4));
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The Yes and No ids are the consent anchor plus "-yes" and "-no".
        row.Children.Add(Kit.Button(PhoneStrings.MbConsentYes, primary: false, testId: Anchor(PhoneUiElement.PlacesRuConsent) + "-yes", onClick: yes));
        Button n = Kit.TextButton(PhoneStrings.MbConsentNo, Anchor(PhoneUiElement.PlacesRuConsent) + "-no", no);
        n.Margin = new Thickness(12, 0, 0, 0);
        row.Children.Add(n);
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>A plain, centred, trimmed single caption line, named for a
    /// screen reader by its own text and anchored under the element the
    /// caller names.</summary>
    public static FrameworkElement Line(string text, PhoneUiElement element)
    {
        TextBlock line = Kit.Caption(text, top: 4);
        line.TextAlignment = TextAlignment.Center;
        line.HorizontalAlignment = HorizontalAlignment.Center;
        line.TextTrimming = TextTrimming.CharacterEllipsis;
        // Named by the full text, so a screen reader hears what the ellipsis cuts off.
        AutomationProperties.SetName(line, text);
        return line.TestId(Anchor(element));
    }
}
