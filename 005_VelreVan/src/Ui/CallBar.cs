using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelreVan.Ui;

/// <summary>A field the user presses into. A plain <see cref="Border"/>
/// does not say it is pressable, so this one is focusable, reacts to the
/// mouse and to Space/Enter, and exposes a button peer with an Invoke
/// pattern — every path raises <see cref="Invoked"/>.</summary>
public sealed class CallBar : Border
{
    public event Action? Invoked;

    // Every gesture reduces to one path: a mouse click, Space/Enter on
    // the focused bar, and an automation Invoke all call Invoke().
    public CallBar()
    {
        Focusable = true;
        // The default focus rectangle is removed; keyboard focus shows as the bottom border set
        // below.
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        KeyboardNavigation.SetIsTabStop(this, true);
        MouseLeftButtonUp += (_, _) => Invoke();
        KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter)) return;
            // Handled, so Space or Enter does not also reach a parent or default button.
            e.Handled = true;
            Invoke();
        };
        // A 2-pixel bottom border appears only while keyboard focus is here. Its brush is the
        // resource set below.
        GotKeyboardFocus += (_, _) => BorderThickness = new Thickness(0, 0, 0, 2);
        LostKeyboardFocus += (_, _) => BorderThickness = new Thickness(0);
        SetResourceReference(BorderBrushProperty, "Garvora.Brand.Bg.Brush");
    }

    /// <summary>
    /// With no subscribers, pressing does nothing.
    /// </summary>
    private void Invoke() => Invoked?.Invoke();

    protected override AutomationPeer? OnCreateAutomationPeer() => new Peer(this);

    /// <summary>Reports the bar as a keyboard-focusable button whose
    /// Invoke pattern presses it.</summary>
    private sealed class Peer(CallBar owner) : FrameworkElementAutomationPeer(owner),
        IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        /// <summary>
        /// The class name automation clients see for this control.
        /// </summary>
        protected override string GetClassNameCore() => "CallBar";
        protected override bool IsKeyboardFocusableCore() => true;

        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface is PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        // A disabled field says so instead of pressing.
        void IInvokeProvider.Invoke()
        {
            if (!IsEnabled()) throw new ElementNotEnabledException();
            // Queued on the bar's dispatcher, so the automation call returns before the handlers
            // run.
            owner.Dispatcher.BeginInvoke(owner.Invoke);
        }
    }
}
