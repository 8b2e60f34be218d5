using System.Windows;

namespace VelreVan.Ui;

/// <summary>
/// The WPF application. Closing the phone window only hides it to the tray, so the program ends when
/// the window's Exit calls Shutdown.
/// </summary>
public sealed class App : Application
{
    public App() => ShutdownMode = ShutdownMode.OnExplicitShutdown;
}
