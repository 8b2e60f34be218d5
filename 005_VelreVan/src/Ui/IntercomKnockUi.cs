using Garvora.Core.Support;
using System;
using System.Linq;
using System.Threading.Tasks;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.Voip.Intercom;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace VelreVan.Ui;

/// <summary>
/// Запросы посетителя для оператора: слушатель входящих, строка на экране и уведомление
/// Windows.
/// </summary>
internal static class IntercomKnockUi
{
    /// <summary>Слушатель входящих запросов; без интеркома его нет.</summary>
    public static IntercomKnockHub? Start(PhoneHost host)
    {
        // Without an intercom there is no listener, and callers get null.
        var icom = host.Intercom; if (icom is null) return null;
        var hub = new IntercomKnockHub(host.Api, icom, host.IntercomTokenAsync, null, null,
            m => host.Log.Info("icom", m), () => Busy(host));
        hub.Rang += card => IntercomKnockNotice.Show(host, card);
        hub.Settled += IntercomKnockNotice.Remove;
        hub.Start();
        // Not awaited. Prime logs its own failures, so the entry read never holds up Start.
        _ = Prime(host, icom);
        return hub;
    }

    /// <summary>Сразу считать вход.</summary>
    private static async Task Prime(PhoneHost host, IntercomHub icom)
    {
        try { await icom.RefreshEntryAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { host.Log.Info("icom", "запросы посетителей: вход не прочитан — " + ex.GetType().Name); }
    }

    /// <summary>Оператор занят: на линии интеркома или в звонке.</summary>
    public static bool Busy(PhoneHost host)
    {
        // If reading the session or calls throws InvalidOperationException, the operator counts as
        // not busy.
        try { return host.Intercom?.Session?.Role == IcomRole.Staff
                     || (host.Engine?.Calls.Any(c => c.IsActive) ?? false); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Принять запрос и открыть экран интеркома.</summary>
    public static async Task AcceptAsync(PhoneShell shell)
    {
        var hub = shell.Host.Knocks; if (hub is null) return;
        // A null result means nothing was accepted, so the intercom screen stays closed.
        if (await hub.AcceptAsync() is null) return;
        IntercomStaffPage.Open(shell);
    }
}
