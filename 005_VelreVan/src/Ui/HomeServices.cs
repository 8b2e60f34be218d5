using System.Windows;
using VelreVan.Ui.Tasks;

namespace VelreVan.Ui;

/// <summary>
/// Сборка дома как <b>сервис прибора на всё время жизни оболочки</b>, а не экран:
/// сводка тикает, пока его кто-то смотрит или нет. Через <b>ConditionalWeakTable</b>
/// (<see cref="HomeData.For"/>), как ссылка на окно. При выгрузке оболочки
/// всё запущенное здесь останавливается.
/// </summary>
public static class HomeServices
{
    public static void Attach(PhoneShell shell)
    {
        // For returns the single instance bound to this shell, so attaching twice reuses the same
        // HomeData.
        var home = HomeData.For(shell);
        home.Start();
        var detachShortcuts = HomeShortcuts.Attach(shell);
        DeviceReports.Attach(shell);
        var tasks = TaskHub.Of(shell);
        tasks.Start();
        RoutedEventHandler? onUnloaded = null;
        // The handler removes itself first so it runs once, and stops the timer and the task hub
        // that were started here.
        onUnloaded = (_, _) =>
        {
            shell.Unloaded -= onUnloaded;
            home.Stop();
            tasks.Stop();
            detachShortcuts();
        };
        shell.Unloaded += onUnloaded;
    }
}
