using System.Windows;

namespace VelreVan.Ui;

/// <summary>The program's start.</summary>
public static class Program
{
    /// <summary>The assembly's version text.</summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run();
    }
}
