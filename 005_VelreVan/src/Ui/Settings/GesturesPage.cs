/*
 * Builds the gesture settings screen from the current `Host.Prefs.Gestures` value: a swipe on/off
 * switch, one auto/none choice per mode for what a left swipe opens, a full-swipe switch and a
 * static note about incoming-call gestures. Every control's callback makes a modified copy of that
 * value with `with` and hands it to `Set`. `Set` stores the copy and queues `Render` again, so the
 * whole screen is rebuilt from the stored preferences after each change.
 */
using VelreVan.LocalSip;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Settings;

/// <summary>Eleasetukset: pyyhkäisyt päälle/pois ja se, mitä vasen pyyhkäisy avaa kussakin tilassa.</summary>
public sealed class GesturesPage : PhonePage
{
    public GesturesPage(PhoneHost host)
        : base(host, PhoneScreen.Gestures, PhoneUiElements.Id(PhoneUiElement.SettingsGestures))
    { }

    /// <summary>
    /// Clears and rebuilds all of `Body` on each call, so this runs both for the first display and
    /// after every change.
    /// </summary>
    protected override void Render()
    {
        // `g` is a snapshot that the callbacks below capture, so each change starts from the
        // values shown on screen.
        var g = Host.Prefs.Gestures;
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.SaSwipeHint));

        Body.Children.Add(Kit.Group(null,
            [Kit.SwitchRow(PhoneStrings.SaSwipeEnabled, PhoneStrings.SaSwipeRightCall,
                g.SwipeEnabled, "sa_swipe_enabled", on => Set(g with { SwipeEnabled = on }))], 12));

        // Vasemmalla: jokainen tila kertoo, mitä vasen pyyhkäisy avaa.
        var left = new System.Windows.Controls.StackPanel().TestId("sa_swipe_left");
        left.Children.Add(Kit.Label(PhoneStrings.SaSwipeLeft));
        // Adds a caption and an auto/none choice for one mode, with `apply` turning the chosen
        // string into the new settings.
        void Field(string title, string value, string id, Func<string, GestureSettings> apply)
        {
            left.Children.Add(Kit.Caption(title, 8));
            // Any value other than "none" gets the auto label. Option test ids append the value to
            // `id`, for example "sa_swipe_left_calls_none".
            left.Children.Add(Kit.Segmented(["auto", "none"], value,
                v => v == "none" ? PhoneStrings.SaSwipeLeftNone : PhoneStrings.SaSwipeLeftAuto,
                v => Set(apply(v)), id, v => $"{id}_{v}"));
        }
        Field(PhoneStrings.SaSwipeLeftCalls, g.LeftCalls, "sa_swipe_left_calls", v => g with { LeftCalls = v });
        Field(PhoneStrings.SaSwipeLeftContacts, g.LeftContacts, "sa_swipe_left_contacts", v => g with { LeftContacts = v });
        Field(PhoneStrings.SaSwipeLeftLamps, g.LeftLamps, "sa_swipe_left_lamps", v => g with { LeftLamps = v });
        Body.Children.Add(left);

        // The off hint shows only while full swipe is disabled. Because `Set` re-renders, it
        // appears or disappears right after toggling.
        Body.Children.Add(Kit.Group(null,
            [Kit.SwitchRow(PhoneStrings.SaSwipeFull, g.SwipeFull ? null : PhoneStrings.SaSwipeFullOffHint,
                g.SwipeFull, "sa_swipe_full", on => Set(g with { SwipeFull = on }))], 12));

        var incoming = new System.Windows.Controls.StackPanel().TestId("sa_incoming_info");
        incoming.Children.Add(Kit.Label(PhoneStrings.SaIncomingGesture));
        incoming.Children.Add(Kit.Caption(PhoneStrings.SaIncomingButtons));
        Body.Children.Add(incoming);
    }

    private void Set(GestureSettings g)
    {
        Host.Prefs.Gestures = g;
        // Deferring the rebuild lets the handler that called `Set` finish before its control is
        // removed from `Body`.
        Dispatcher.BeginInvoke(Render);
    }
}
