using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

public abstract partial class PhonePage
{
    /// <summary>The shell this page was built on. A page built before the shell exists
    /// has none, and asking for it is a wiring error.</summary>
    public PhoneShell Shell => _shell ?? throw new InvalidOperationException("страница экрана входа — оболочки ещё нет");
    public PhoneScreen Screen { get; }

    protected PhoneHost Host { get; }
    protected StackPanel Body { get; }

    /// <summary>Runs on <see cref="FrameworkElement.Loaded"/>, before <see cref="Render"/>.</summary>
    protected virtual void Attach() { }

    /// <summary>Runs on <see cref="FrameworkElement.Unloaded"/>.</summary>
    protected virtual void Detach() { }

    /// <summary>The action behind a header button, or null to leave the button out.</summary>
    public virtual Action? HeaderAction(PhoneScreenAction a) => null;

    /// <summary>Pushes a page onto the shell's stack.</summary>
    protected void Open(PhonePage page) => Shell.Pages.Push(page);

    /// <summary>The page's title: its screen's title key translated through the phone
    /// string table, or empty when the screen has none.</summary>
    protected virtual string PageTitle => PhoneScreens.TitleKey(Screen) is { } key ? PhoneStrings.Table.Get(key) : "";

    /// <summary>
    /// When the page is not loaded, only the title and actions refresh here; the body is rebuilt by
    /// Render at the next Loaded.
    /// </summary>
    public void Relocalize()
    {
        RefreshTitle();
        if (IsLoaded)
            Render();
    }

    /// <summary>Sets the top bar's title and header actions.</summary>
    protected void RefreshTitle()
    {
        Title = PageTitle;
        // The header buttons are rebuilt from scratch, so their labels follow the current
        // language.
        Actions = ScreenHeaderUi.Actions(this);
    }
}
