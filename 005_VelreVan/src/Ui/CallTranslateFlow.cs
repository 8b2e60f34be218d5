/*
 * Builds the call-translation cards from a session's UI state. Block reads the state, decides
 * which pieces exist and delegates to Offer, Chip, Warn and Stop. Each of these wraps its content
 * in a UiaGroup with a fixed element id and an accessible name. Their buttons call back into the
 * session to answer, extend, fix or dismiss, and are disabled while the session reports it is
 * answering or busy.
 */
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.CallTranslate;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

// The call-translation cards: the offer, its restore chip, the duration warning and the
// stop-reason card. Each card is a polite live region for screen readers.
static class CallTranslateFlow
{
    /// <summary>
    /// Anchor strings serve as test ids and automation keys for cards and buttons.
    /// </summary>
    public const string AnchorOffer = "translate-offer";
    public const string AnchorOfferYes = "translate-offer-yes";
    public const string AnchorOfferNo = "translate-offer-no";
    public const string AnchorOfferChip = "translate-offer-chip";
    public const string AnchorStopReason = "translate-stop-reason";
    public const string AnchorStopFix = "translate-stop-fix";
    public const string AnchorDurationWarn = "translate-duration-warn";
    public const string AnchorExtend = "translate-extend";

    /// <summary>
    /// Unix epoch milliseconds in UTC, the same unit as LiveSinceMs and LastLiveMs, which Minutes
    /// compares against it.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The offer card, the restore chip (only outside the sheet, when it can be opened), the
    // duration warning and the stop-reason card; null when there is nothing to show.
    public static FrameworkElement Block(CallTranslateSession s, Func<string, string> langName,
        bool inSheet, Action openSheet)
    {
        var u = s.Ui;
        // Inside the sheet the full Offer is shown; elsewhere only OfferCard, which may be null
        // even when Offer is not.
        var offer = inSheet ? u.Offer : u.OfferCard;
        // The chip needs openSheet because opening the sheet is its only action.
        var chip = !inSheet && openSheet != null ? u.OfferChip : null;
        // Returning null instead of an empty panel lets the caller leave out the whole block.
        if (offer == null && chip == null && u.Warn == null && u.StopReason == null)
            return null;

        // The order of the Add calls below fixes the order on screen: offer, chip, warning, then
        // stop reason.
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        if (offer != null) stack.Children.Add(Offer(s, offer, langName));
        if (chip != null) stack.Children.Add(Chip(chip, langName, openSheet));
        if (u.Warn != null) stack.Children.Add(Warn(s));
        if (u.StopReason != null) stack.Children.Add(Stop(s, u.StopReason, langName));
        return stack;
    }

    static FrameworkElement Offer(CallTranslateSession s, TranslateOffer o,
        Func<string, string> langName)
    {
        var t = CallTranslateLogic.OfferTexts(o, s.Ui.CurrentGuest);
        // Formats a string key with the lang and from placeholders; a missing language code
        // becomes an empty string, so langName is never called with null.
        string Name(string key) => PhoneStrings.Table.Format(key,
            ("lang", t.Lang != null ? langName(t.Lang) : ""),
            ("from", t.From != null ? langName(t.From) : ""));
        // The question text also becomes the group's accessible name.
        var q = Name(t.QuestionKey);

        var body = new StackPanel();
        var head = Kit.Text(q, "Garvora.Text.Body");
        head.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(head);

        var buttons = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Read once, so both buttons disable together and cannot send a second answer while one is
        // pending.
        var busy = s.Ui.Answering;
        var yes = Kit.Button(Name(t.YesKey), true, AnchorOfferYes, () => s.AnswerOfferAsync(true));
        yes.Margin = new Thickness(0, 0, 8, 4);
        yes.MinHeight = 36;
        yes.IsEnabled = !busy;
        buttons.Children.Add(yes);
        var no = Kit.Button(Name(t.NoKey), false, AnchorOfferNo, () => s.AnswerOfferAsync(false));
        no.Margin = new Thickness(0, 0, 8, 4);
        no.MinHeight = 36;
        no.IsEnabled = !busy;
        buttons.Children.Add(no);
        body.Children.Add(buttons);

        // The continuation caption is optional and appears only when OfferTexts supplies a key.
        if (t.ContinuesKey != null)
        {
            var c = Kit.Caption(Name(t.ContinuesKey));
            c.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(c);
        }

        var card = Kit.Card(body).TestId(AnchorOffer);
        // A polite live region is announced when the screen reader is idle, without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return UiaGroup.Of(card,
            PhoneUiElements.Id(PhoneUiElement.CallTranslateOffer), q);
    }

    // The one-press restore chip, always unchecked; pressing it opens the sheet.
    static FrameworkElement Chip(TranslateOffer o, Func<string, string> langName, Action openSheet)
    {
        // The full language name labels the chip for accessibility, while the visible text uses
        // the short code from CallTranslateChip.Code.
        var name = langName(o.Lang);
        var text = PhoneStrings.CtrOfferChip(CallTranslateChip.Code(o.Lang));
        var toggle = PhoneChips.Toggle(text, false, AnchorOfferChip,
            PhoneStrings.CtrOfferChipA11y(name), openSheet);
        toggle.HorizontalAlignment = HorizontalAlignment.Center;
        return UiaGroup.Of(toggle,
            PhoneUiElements.Id(PhoneUiElement.CallTranslateOfferChip),
            PhoneStrings.CtrOfferChipA11y(name));
    }

    // The duration warning with its extend button.
    static FrameworkElement Warn(CallTranslateSession s)
    {
        var u = s.Ui;
        var text = PhoneStrings.CtrDurationWarn(
            CallTranslateLogic.Minutes(u.LiveSinceMs, Now()));
        // The button is docked right before the text is added, so LastChildFill gives the text the
        // remaining width to wrap in.
        var dock = new DockPanel { LastChildFill = true };
        var b = Kit.TextButton(PhoneStrings.CtrExtend, AnchorExtend, () => s.ExtendAsync());
        b.IsEnabled = !u.Answering;
        DockPanel.SetDock(b, Dock.Right);
        dock.Children.Add(b);
        var t = Kit.Text(text, "Garvora.Text.Body");
        t.TextWrapping = TextWrapping.Wrap;
        t.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(t);
        var card = Kit.Card(dock).TestId(AnchorDurationWarn);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return UiaGroup.Of(card,
            PhoneUiElements.Id(PhoneUiElement.CallTranslateDurationWarn), text);
    }

    // Why translation stopped: the reason text, an optional why caption and fix button, and a
    // close button for every reason except a failed side.
    static FrameworkElement Stop(CallTranslateSession s, TranslateStopUi r,
        Func<string, string> langName)
    {
        var u = s.Ui;
        // When LastLiveMs is set, the minutes run from LiveSinceMs to that moment, so the figure
        // stops growing after translation ended; otherwise it runs to now.
        var ms = CallTranslateLogic.Minutes(u.LiveSinceMs, u.LastLiveMs ?? Now());
        // Falls back to the CtrAuto string when no guest language is known.
        var peer = u.CurrentGuest != null ? langName(u.CurrentGuest) : PhoneStrings.CtrAuto;
        var text = PhoneStrings.Table.Format(r.TextKey, ("min", ms), ("lang", peer));
        var dock = new DockPanel { LastChildFill = true };
        // A failed side gets no close button, so that card cannot be dismissed from here.
        if (r.Reason != "side_failed")
        {
            var close = Kit.TextButton("✕", "translate-stop-close", s.DismissStop);
            // The visible glyph is only a cross, so screen readers get the CtrDone text as its
            // name.
            close.A11yName(PhoneStrings.CtrDone);
            close.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(close, Dock.Right);
            dock.Children.Add(close);
        }
        var col = new StackPanel();
        var head = Kit.Text(text, "Garvora.Text.Body");
        head.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(head);
        if (r.WhyKey != null)
        {
            var why = Kit.Caption(PhoneStrings.Table.Get(r.WhyKey));
            why.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(why);
        }
        // The fix button needs both a label key and a Fix value.
        if (r.FixKey != null && r.Fix.HasValue)
        {
            var fb = Kit.TextButton(PhoneStrings.Table.Get(r.FixKey), AnchorStopFix,
                () => s.StopFixAsync());
            fb.HorizontalAlignment = HorizontalAlignment.Left;
            // Unlike the other buttons, this one is gated on Busy rather than Answering.
            fb.IsEnabled = !u.Busy;
            col.Children.Add(fb);
        }
        dock.Children.Add(col);

        var card = Kit.Card(dock).TestId(AnchorStopReason);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return UiaGroup.Of(card,
            PhoneUiElements.Id(PhoneUiElement.CallTranslateStopReason), text);
    }
}
