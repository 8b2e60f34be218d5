using System.IO;
using Garvora.Core.Support;
using System.IO.Pipes;
using System.Text;
using VelreVan.Handoff;
using VelreVan.Platform;
using VelreVan.Ui.Settings;

namespace VelreVan.Ui;

/// <summary>The program's start.</summary>
public static partial class Program
{
    /// <summary>One running copy per Windows user: its mutex, and the pipe a second start hands its arguments to.</summary>
    private static readonly string InstanceName = "VelreVan.Desktop." + Environment.UserName;

    /// <summary>The assembly's version text.</summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The first argument that parses as a call request (tel:, callto:, sip:, sips:, garvora-phone:call), or null.</summary>
    public static CallRequest? CallRequestOf(string[] args) =>
        args.Select(CallRequestParser.Parse).FirstOrDefault(r => r != null);

    [STAThread]
    public static void Main(string[] args)
    {
        using var single = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // A second start: the running copy gets the arguments (a link, a toast click) and this one ends.
            Forward(args);
            return;
        }

        var app = new App();
        var host = new PhoneHost();
        host.Log.Info("start", "VelreVan " + Version);
        // The language saved on the Language page is in force before the window is built.
        SettingsPage.ApplyLanguage(host, host.Prefs.Language);
        TelLinkAssociation.EnsureUnpackaged(host.Log);
        ShowWindow(app, host, args);
        app.Run();
        host.Dispose();
    }

    /// <summary>Creates the phone window, shows it for <paramref name="args"/> and hands it later starts' arguments.</summary>
    static partial void ShowWindow(App app, PhoneHost host, string[] args);

    /// <summary>Hands the arguments, one a line, to the running copy.</summary>
    private static void Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            foreach (var a in args) writer.WriteLine(a);
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    /// <summary>Takes each later start's arguments and hands them to <paramref name="activate"/>, on the UI thread.</summary>
    private static async Task ListenAsync(App app, Action<string[]> activate)
    {
        while (true)
        {
            var args = new List<string>();
            try
            {
                await using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line) args.Add(line);
            }
            catch (IOException) { continue; }
            _ = app.Dispatcher.BeginInvoke(() => activate(args.ToArray()));
        }
    }
}
