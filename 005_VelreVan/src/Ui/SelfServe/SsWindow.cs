using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Общая оболочка дочерних окон: шапка со «Назад», прокручиваемое тело,
/// тост. Каждое окно собирает свой контент.
/// </summary>
internal abstract class SsWindow : Window
{
    protected SsWindow(PbxHub hub, string title, double width, double height)
    {
        Hub = hub;
        // The window title adds the product suffix, while the header shows the plain title.
        Title = title + " · VelreVan";
        Width = width;
        Height = height;
        // The minimum width never exceeds the requested width, so a window narrower than 380 can
        // still be opened at its own size.
        MinWidth = Math.Min(width, 380d);
        MinHeight = 420d;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        Scaffold = new ScreenScaffold
        {
            Title = title,
            BackCommand = new SsCommand(Close),
        };
        Body = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        // Автоматизационный id тела (каждое окно задаёт TestId на Body) при
        // загрузке переносится и на ScrollViewer, если у того своего нет.
        Scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Body,
        };
        Scaffold.Content = Scroll;
        Content = Scaffold;
        SetResourceReference(BackgroundProperty, "Garvora.Brand.Bg.Brush");
        // Copying waits for Loaded because subclasses set the Body id after this base constructor
        // has run. An id already set on the scroll viewer is kept.
        Loaded += (_, _) =>
        {
            var automationId = System.Windows.Automation.AutomationProperties.GetAutomationId(Body);
            if (!string.IsNullOrEmpty(automationId)
                && string.IsNullOrEmpty(System.Windows.Automation.AutomationProperties.GetAutomationId(Scroll)))
            {
                System.Windows.Automation.AutomationProperties.SetAutomationId(Scroll, automationId);
            }
        };
    }

    protected PbxHub Hub { get; }

    protected ScreenScaffold Scaffold { get; }

    protected StackPanel Body { get; }

    protected ScrollViewer Scroll { get; }

    /// <summary>Короткое уведомление в окне.</summary>
    protected void Toast(string text) => GarvoraToasts.Show(Scaffold, text);

    /// <summary>Общая кнопка повтора для карточек с проблемой и окон перехода.</summary>
    protected static Button RetryButton(string testId, Action retry) =>
        Kit.Button(PhoneStrings.Retry, primary: true, testId, retry);
}
