namespace VelreVan.Ui;

public static partial class Program
{
    static partial void ShowWindow(App app, PhoneHost host, string[] args)
    {
        var window = new PhoneWindow(host, host.Log);
        app.MainWindow = window;
        _ = ListenAsync(app, window.Activate);
        // The Run key of PhoneAutostart starts the program with --minimized: the phone starts in the tray.
        if (args.Contains("--minimized")) window.StartHidden();
        else window.ShowFront(args);
    }
}
