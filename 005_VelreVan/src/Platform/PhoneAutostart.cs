/*
 * Controls two per-user Windows integrations: starting at sign-in and handling tel: links. Each
 * path first asks the package helper whether the process runs from an app package. Packaged
 * installs use the manifest's StartupTask or the Windows launcher, and unpackaged ones read or
 * write values in the current user's registry. After a change, autostart state is read back, so
 * callers see what Windows holds rather than what they asked for. Link status combines three shell
 * association lookups with this app's AUMID, and most methods catch expected failures, logging
 * them where a log is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace VelreVan.Platform
{
    /// <summary>
    /// Запуск с входом в Windows. Для Store-программы — StartupTask из манифеста; иначе — запись
    /// в разделе Run реестра текущего пользователя: цель — текущий процесс с ключом `--minimized`.
    /// </summary>
    public static class PhoneAutostart
    {
        /// <summary>
        /// Run key under the current user's hive; at sign-in Windows runs the command line stored
        /// in each of its string values.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Shared by SetRun and RunEnabled; renaming it leaves earlier entries unread and
        /// undeleted.
        /// </summary>
        private const string ValueName = "VelreVan";

        public static async Task<AutostartState> GetAsync()
        {
            // Unpackaged: only the Run value decides the first argument; the third argument is
            // false here and true on every packaged path.
            if (!Garvora.Platform.WindowsAppPaths.Package().IsPackaged) return new AutostartState(RunEnabled(), true, false);
            try
            {
                // The id must match the StartupTask declared in the package manifest; a failed
                // lookup falls to the catch and reports (false, false, true).
                var task = await StartupTask.GetAsync(@"VelreVanStartup");
                // Only plain Enabled gives true as the second argument; EnabledByPolicy reports
                // enabled with false there, and any state other than Enabled, EnabledByPolicy or
                // Disabled takes the default arm.
                return task.State switch
                {
                    StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy => new AutostartState(true, task.State == StartupTaskState.Enabled, true),
                    StartupTaskState.Disabled => new AutostartState(false, true, true),
                    _ => new AutostartState(false, false, true),
                };
            }
            catch (Exception) { return new AutostartState(false, false, true); }
        }

        public static async Task<AutostartState> SetAsync(bool enabled)
        {
            if (!Garvora.Platform.WindowsAppPaths.Package().IsPackaged)
            {
                SetRun(enabled);
                return new AutostartState(RunEnabled(), true, false);
            }

            try
            {
                var task = await StartupTask.GetAsync(@"VelreVanStartup");
                // Only Disabled is asked to enable and only Enabled is disabled; any other state
                // is left as it is.
                if (enabled && task.State == StartupTaskState.Disabled) await task.RequestEnableAsync();
                else if (!enabled && task.State == StartupTaskState.Enabled) task.Disable();
            }
            catch (Exception) { }

            // Re-reads instead of trusting the request: enabling from DisabledByUser makes no
            // call, so GetAsync returns (false, false, true).
            return await GetAsync();
        }

        private static bool RunEnabled()
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(RunKey);
                // Enabled only if the value is a string containing the current executable path,
                // ignoring case; a missing key, a missing value or an entry pointing at another
                // path all read as false.
                return run?.GetValue(ValueName) is string value && value.Contains(ExePath(), StringComparison.OrdinalIgnoreCase);
            }
#pragma warning disable CA1031
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
#pragma warning restore CA1031
        }

        private static void SetRun(bool enabled)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so enabling works on a profile without
                // a Run key.
                using var run = Registry.CurrentUser.CreateSubKey(RunKey);
                if (run is null) return;
                // Quoting keeps a path with spaces as one argument; DeleteValue with false doesn't
                // throw when the value is already absent.
                if (enabled) run.SetValue(ValueName, "\"" + ExePath() + "\" --minimized");
                else run.DeleteValue(ValueName, false);
            }
#pragma warning disable CA1031, ERP022
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
#pragma warning restore CA1031, ERP022
        }

        private static string ExePath()
        {
            // ProcessPath can be null; the fallback assumes VelreVan.exe in the base directory.
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VelreVan.exe");
        }
    }

    /// <summary>
    /// <c>tel:</c>-ассоциация: какое приложение Windows открывает ссылки tel:, регистрация ссылок
    /// для установки без пакета и передача вызова в «Связь с телефоном».
    /// </summary>
    public static class TelLinkAssociation
    {
        public const string ApplicationId = "VelreVan";
        public const string CapabilitiesKey = @"Software\Garvora\Phone\Capabilities";

        public static string? Aumid()
        {
            var family = Garvora.Platform.WindowsAppPaths.Package().FamilyName;
            // An AUMID is the package family name, then "!", then the application id from the
            // manifest, for example Family_hash!VelreVan; without a package there is none.
            return family is null ? null : family + "!" + ApplicationId;
        }

        public static VelreVan.Handoff.TelLinkStatus Query()
        {
            // Each lookup may be null; the classifier gets the current tel: handler's AppId,
            // ProgId and display name together with this app's AUMID, which is null when
            // unpackaged.
            return VelreVan.Handoff.TelLinks.Classify(Assoc(AssocStr.AppId), Assoc(AssocStr.ProgId), Assoc(AssocStr.FriendlyAppName), Aumid());
        }

        /// <summary>Открывает «Приложения по умолчанию» Windows для этого приложения.</summary>
        public static void OpenSettings(Garvora.Core.Support.ICoreLog log)
        {
            // Built from the AUMID and the OS build number.
            var uri = VelreVan.Handoff.TelLinks.SettingsUri(Aumid(), Environment.OSVersion.Version.Build);
            try
            {
                // Shell execution hands the URI to its registered handler instead of starting it
                // as a file.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                log.Warn("tel", "«Приложения по умолчанию» не открылись: " + e.Message);
            }
        }

        /// <summary>
        /// Values match the shell's ASSOCSTR constants passed to AssocQueryString.
        /// </summary>
        private enum AssocStr { FriendlyAppName = 4, ProgId = 20, AppId = 21 }

        /// <summary>
        /// Makes the shell treat "tel" as a protocol name rather than a file extension.
        /// </summary>
        private const int AssocfIsProtocol = 0x1000;
        /// <summary>
        /// Makes an unregistered scheme fail instead of falling back to a default handler.
        /// </summary>
        private const int AssocfInitIgnoreUnknown = 0x0400;

        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int AssocQueryString(int flags, int str, string assoc, string? extra, System.Text.StringBuilder? outBuf, ref uint outLen);

        private static string? Assoc(AssocStr what)
        {
            try
            {
                uint length = 0;
                const int flags = AssocfIsProtocol | AssocfInitIgnoreUnknown;
                // The first call passes no buffer to learn the length in characters; the shell
                // answers S_FALSE (1) then, so any other result or a zero length means no
                // association.
                if (AssocQueryString(flags, (int)what, "tel", null, null, ref length) != 1 || length == 0) return null;
                var buffer = new System.Text.StringBuilder((int)length);
                // The second call fills the buffer and must return S_OK (0).
                if (AssocQueryString(flags, (int)what, "tel", null, buffer, ref length) != 0) return null;
                var value = buffer.ToString().Trim();
                // A blank result also counts as no association.
                return value.Length == 0 ? null : value;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        /// <summary>Регистрирует ссылки tel:, sip: и callto: и собственную схему программы (кнопки уведомлений,
        /// социальный вход) в реестре для установки без пакета.</summary>
        public static void EnsureUnpackaged(Garvora.Core.Support.ICoreLog log)
        {
            // Registry registration applies only to unpackaged runs.
            if (Garvora.Platform.WindowsAppPaths.Package().IsPackaged) return;
            try
            {
                // The app's own scheme is its own ProgID, so its links open this program; the tel:
                // registration after it writes the app's description.
                Garvora.Platform.Notifications.ProtocolRegistration.EnsureUrlAssociations(
                    progId: PhoneCore.Protocol,
                    appDisplayName: "VelreVan",
                    appDescription: "Links of the app's own scheme",
                    capabilitiesKey: CapabilitiesKey,
                    urlSchemes: [PhoneCore.Protocol]);
                // The schemes come from the parser's list, so registration follows whatever
                // schemes it parses.
                Garvora.Platform.Notifications.ProtocolRegistration.EnsureUrlAssociations(
                    progId: "VelreVan.Url",
                    appDisplayName: "VelreVan",
                    appDescription: "Staff softphone of Garvora: tel:, sip: and callto: links open in Dial",
                    capabilitiesKey: CapabilitiesKey,
                    urlSchemes: VelreVan.Handoff.CallRequestParser.LinkSchemes);
            }
#pragma warning disable CA1031
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or InvalidOperationException)
            {
                log.Warn("tel", "регистрация ссылок tel: в реестре не удалась: " + e.Message);
            }
#pragma warning restore CA1031
        }

        /// <summary>Удаляет регистрацию ссылок из реестра.</summary>
        public static void RemoveUnpackaged()
        {
            // Uses the same ProgID, name and capabilities key as the second registration above;
            // exceptions are not caught here.
            Garvora.Platform.Notifications.ProtocolRegistration.RemoveUrlAssociations("VelreVan.Url", "VelreVan", CapabilitiesKey);
        }

        /// <summary>Доступно ли приложение «Связь с телефоном» для ссылок tel:.</summary>
        public static async Task<bool> PhoneLinkAvailableAsync()
        {
            try
            {
                // Asks whether the named package can handle a sample tel: URI; any exception
                // counts as unavailable.
                var status = await Windows.System.Launcher.QueryUriSupportAsync(new Uri("tel:112"), Windows.System.LaunchQuerySupportType.Uri, "Microsoft.YourPhone_8wekyb3d8bbwe");
                return status == Windows.System.LaunchQuerySupportStatus.Available;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Передаёт номер приложению «Связь с телефоном». Возвращает, получилось ли передать вызов.
        /// </summary>
        public static async Task<bool> CallViaPhoneLinkAsync(string number, Garvora.Core.Support.ICoreLog log)
        {
            try
            {
                // Naming the target package sends the call there instead of to the default tel:
                // handler, which may be this app.
                var options = new Windows.System.LauncherOptions { TargetApplicationPackageFamilyName = "Microsoft.YourPhone_8wekyb3d8bbwe" };
                // The number is appended as given; if new Uri rejects it, the catch logs a warning
                // and returns false.
                var launched = await Windows.System.Launcher.LaunchUriAsync(new Uri("tel:" + number), options);
                log.Info("tel", launched ? "экстренный номер передан «Связи с телефоном»" : "«Связь с телефоном» не открылась");
                return launched;
            }
            catch (Exception e)
            {
                log.Warn("tel", "«Связь с телефоном» не открылась: " + e.Message);
                return false;
            }
        }
    }
}
