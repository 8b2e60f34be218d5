/*
 * Builds the add-task entry points (call-log menu items, dial buttons, a live-call menu item and a
 * dialer host) that open the task form with prefilled data. Each entry point first checks the
 * number with SaveContactLogic.ExternalNumber and returns null when that yields null, so callers
 * can leave the control out. The live-call path first tries to find the matching record in the
 * account's call list before opening the form.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.Tasks;
using Garvora.Core.Support;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Tasks;

/// <summary>Wires a <see cref="TaskHub"/> onto the add-menus + the dialer.</summary>
public static class TaskForms
{
    /// <summary>"Add a task" for a facts tuple — opens the form prefilled.</summary>
    public static void Open(PhoneShell shell, TaskPrefill p) =>
        TaskFormDialog.Open(TaskHub.Of(shell), p);

    public static void OpenFromCall(PhoneShell shell, PhonePbxLogEntry e, string? name = null)
    {
        var peer = LogPeer.ExternalNumber(e);
        // When the entry has no external peer, nothing opens; the name falls back from the
        // argument to the entry's PeerName, then to an empty string.
        if (peer is not null) Open(shell, TaskPrefill.FromCall(e, peer, name ?? e.PeerName ?? ""));
    }

    public static MenuItem? MenuItem(PhoneShell shell, string? number, string name,
        PhonePbxLogEntry? entry = null)
    {
        var phone = Contacts.SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        var item = new MenuItem { Header = PhoneStrings.FormAdd };
        item.TestId("task_form_open");
        item.Click += (_, _) =>
        {
            // A log entry takes precedence, so its call facts feed the form rather than just the
            // phone and name.
            if (entry is not null) OpenFromCall(shell, entry, name);
            else Open(shell, new TaskPrefill { Phone = phone, Name = name ?? "" });
        };
        return item;
    }

    public static Button? Button(PhoneShell shell, string? number, string? name = null)
    {
        var phone = Contacts.SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        return Kit.TextButton(PhoneStrings.FormAdd, "task_new_dial",
            () => Open(shell, new TaskPrefill { Phone = phone, Name = name ?? "" }));
    }

    public static MenuItem? LiveMenuItem(PhoneShell shell, VelreVan.Calls.PhoneCallView c)
    {
        if (!c.IsActive) return null;
        var phone = Contacts.SaveContactLogic.ExternalNumber(c.Number);
        if (phone is null) return null;
        var item = new MenuItem { Header = PhoneStrings.FormAdd };
        item.TestId("call_task_callback");
        item.Click += (_, _) => OpenLiveAsync(shell, c, phone);
        return item;
    }

    private static async Task OpenLiveAsync(PhoneShell shell,
        VelreVan.Calls.PhoneCallView c, string phone)
    {
        var host = shell.Host;
        PhoneRecordCall? call = null;
        // Without an account the record stays null and the form opens with the live call's own
        // data.
        if (host.Connector.Account is { } acct)
        {
            try
            {
                var calls = (await host.Api.MyRecordAsync(acct.OwnerId, acct.LocationId)).CallList;
                // Matching goes by PBX call id when the live call has a non-empty one, then by the
                // last eight digits of the peer number, and finally by the only call if exactly
                // one exists.
                call = calls.FirstOrDefault(x => c.PbxCallId is { Length: > 0 } id && x.CallId == id)
                       ?? calls.FirstOrDefault(x =>
                           Contacts.SaveContactLogic.ExternalNumber(x.PeerNumber) is { } n
                           && Tail(n) == Tail(phone))
                       ?? (calls.Count == 1 ? calls[0] : null);
            }
            catch (PhoneApiException e)
            {
                // An API failure is only logged; the form still opens below without a record.
                host.Log.Info("tasks", $"my-record: {e.Status} {e.Code}");
            }
        }

        // The live call's name wins over the record's peer name; the timestamp is the current time
        // in Unix milliseconds.
        var prefill = TaskPrefill.FromLive(phone, c.Name ?? call?.PeerName ?? "", call,
            c.PbxCallId, null, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), c.LineId);
        Open(shell, prefill);
    }

    private static string Tail(string s)
    {
        // For "+49 30 1234-5678" the digits are "493012345678" and the tail is "12345678"; eight
        // or fewer digits are returned whole.
        var digits = new string([.. s.Where(char.IsAsciiDigit)]);
        return digits.Length <= 8 ? digits : digits[^8..];
    }
}

/// <summary>The dialer's create-task action (only when there is a number); reflects the box live.
/// The host is the caller's element (the caller adds it).</summary>
public static class TaskDialEntry
{
    public static System.Windows.Controls.ContentControl Of(PhoneShell shell, TextBox input)
    {
        var host = new System.Windows.Controls.ContentControl
            { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        // The button is rebuilt on every text change, and the host is left empty whenever Button
        // returns null.
        void refresh() => host.Content = TaskForms.Button(shell, input.Text);
        input.TextChanged += (_, _) => refresh();
        refresh();
        return host;
    }
}
