/*
 * A Border that acts as a button. A left mouse release, Enter or Space, or a UI Automation Invoke
 * each raise Invoked. Keyboard focus is shown as a 2-pixel bottom border. The automation peer
 * reports the control as a keyboard-focusable Button that supports the Invoke pattern.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using VelreVan.UiModel;
using Garvora.UI.Automation;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Полоска текущего звонка: щелчок, Enter или пробел открывают разговор.
/// </summary>
public sealed class CallBar : Border
{
    public CallBar()
    {
        // Focusable as a tab stop. With FocusVisualStyle null, the bottom border is the only focus
        // cue.
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        KeyboardNavigation.SetIsTabStop(this, true);
        MouseLeftButtonUp += (_, _) => Invoke();
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                // Marks the key handled, so Enter and Space go no further once they have opened
                // the call.
                e.Handled = true;
                Invoke();
            }
        };
        // The bottom border exists only while focused, and its brush comes from the resource set
        // below.
        GotKeyboardFocus += (_, _) => BorderThickness = new Thickness(0, 0, 0, 2);
        LostKeyboardFocus += (_, _) => BorderThickness = new Thickness(0);
        SetResourceReference(BorderBrushProperty, "Garvora.Brand.Bg.Brush");
    }

    /// <summary>Открыть разговор; что открыть, решает подписчик.</summary>
    public event Action? Invoked;

    /// <summary>
    /// Does nothing when there is no subscriber.
    /// </summary>
    void Invoke() => Invoked?.Invoke();

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    sealed class Peer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public Peer(FrameworkElement owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => nameof(CallBar);
        protected override bool IsKeyboardFocusableCore() => true;
        /// <summary>
        /// Returns the peer itself for Invoke, which exposes the explicit IInvokeProvider.Invoke
        /// below.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);
        /// <summary>
        /// Throws ElementNotEnabledException when disabled. Otherwise it queues Invoke on the
        /// owner's dispatcher, so the automation call returns before any handler runs.
        /// </summary>
        void IInvokeProvider.Invoke()
        {
            if (!IsEnabled()) throw new ElementNotEnabledException();
            ((CallBar)Owner).Dispatcher.BeginInvoke(new Action(((CallBar)Owner).Invoke));
        }
    }
}
