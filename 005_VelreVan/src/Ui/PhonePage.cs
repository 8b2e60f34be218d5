using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>One page of the stack. A concrete page builds its own body; <see cref="Render"/>
/// runs at Loaded and again on Relocalize while loaded, so it must set every string it shows.</summary>
public abstract partial class PhonePage : StackPage, IScreenHeader
{
    public const double MaxBodyWidth = 720;
    private readonly PhoneShell? _shell;

    /// <summary>
    /// Render must be safe to run more than once: it runs on every Loaded and again on each
    /// Relocalize while the page is loaded.
    /// </summary>
    protected abstract void Render();

    /// <summary>A page on the shell's stack.</summary>
    protected PhonePage(PhoneShell shell, PhoneScreen screen, string? testId = null) : this(shell, shell.Host, screen, testId)
    {
    }

    /// <summary>A page shown before the shell exists, such as the sign-in screen.</summary>
    protected PhonePage(PhoneHost host, PhoneScreen screen, string? testId = null) : this(null, host, screen, testId)
    {
    }

    private PhonePage(PhoneShell? shell, PhoneHost host, PhoneScreen screen, string? testId)
    {
        _shell = shell;
        Host = host;
        Screen = screen;
        Body = new StackPanel();
        // Horizontal scrolling is disabled, so the body wraps to the viewport width instead of
        // growing sideways.
        var scroll = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // The body is capped at MaxBodyWidth; the page scrolls vertically only.
        var column = new Border
        {
            MaxWidth = MaxBodyWidth,
            Padding = new Thickness(16, 12, 20, 24),
            Child = Body
        };
        scroll.Content = column;
        Content = scroll;
        if (testId is not null)
            this.TestId(testId);

        // The title is set at construction, so the top bar has it even before the page loads.
        RefreshTitle();

        Loaded += (_, _) =>
        {
            // Attach runs before Render, so subscriptions are in place when the body is built.
            // Loaded can fire again after an Unloaded, so Attach and Detach must pair up.
            Attach();
            Render();
        };

        Unloaded += (_, _) => Detach();
    }
}
