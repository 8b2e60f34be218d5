using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The favourite colleagues and their order, read from and written to the signed-in user's
/// preferences.</summary>
internal static class ColleagueOrderUi
{
    /// <summary>Fires when the favourite colleagues or their order have changed.</summary>
    public static event Action? Changed;

    /// <summary>(login, company, location) — where the colleague order is kept. Missing until a user is signed in
    /// with a device account.</summary>
    public static (string Login, string Organisation, string Location)? Scope(PhoneHost host)
    {
        var login = host.Sub;
        // Without a signed-in login or a device account there is no scope, and the order cannot be
        // stored.
        return login is null || host.Connector.Account is not { } account ? null : (login, account.OwnerId, account.LocationId);
    }

    /// <summary>The extensions in the order kept for the scope; without a scope, the favourites as they stand.</summary>
    public static IReadOnlyList<string> Order(PhoneHost host)
    {
        // A scope reads the stored order; without one, the favourite list itself serves as the
        // order.
        if (Scope(host) is { } scope) return host.Prefs.ColleagueOrderOf(scope.Login, scope.Organisation, scope.Location);
        if (host.Sub is not { } login) return Array.Empty<string>();
        return host.Prefs.Favorites(login);
    }

    /// <summary>The signed-in user's favourite colleagues, arranged by <see cref="Order"/>.</summary>
    public static IReadOnlyList<PhoneDirectoryEntry> Favorites(PhoneShell shell, int? limit = null)
    {
        var host = shell.Host;
        if (host.Sub is not { } login) return Array.Empty<PhoneDirectoryEntry>();
        // The user's own entry is never offered as a colleague; a missing directory yields no
        // colleagues.
        var colleagues = (shell.Data.Directory?.Items ?? Array.Empty<PhoneDirectoryEntry>()).Where(d => !d.Me);
        return ColleagueOrder.Favorites(Order(host), host.Prefs.Favorites(login), colleagues, d => d.Extension, limit);
    }

    /// <summary>The given entries arranged by <see cref="Order"/>.</summary>
    public static IReadOnlyList<PhoneDirectoryEntry> Arranged(PhoneShell shell, IEnumerable<PhoneDirectoryEntry> items) =>
        ColleagueOrder.Arrange(Order(shell.Host), items, d => d.Extension);

    /// <summary>Adds the colleague when it is not picked and removes it otherwise.</summary>
    public static void Toggle(PhoneHost host, string extension)
    {
        // The scope pattern always matches, so toggling happens whenever someone is signed in;
        // organisation and location are passed as null without a scope.
        if (host.Sub is { } login && Scope(host) is var scope)
        {
            host.Prefs.ToggleFavorite(login, scope?.Organisation, scope?.Location, extension);
            Changed?.Invoke();
        }
    }

    /// <summary>Opens a dialog listing every colleague, ticked where they are a favourite, with their order to
    /// rearrange or reset. <paramref name="changed"/> runs after each change.</summary>
    public static async Task OpenPickerAsync(PhoneShell shell, Action? changed = null)
    {
        var host = shell.Host;
        if (host.Sub is not { } sub) return;
        var scope = Scope(host);
        // Every person in the directory but the signed-in colleague.
        var pool = (shell.Data.Directory?.Items ?? Array.Empty<PhoneDirectoryEntry>())
            .Where(d => d.Kind == "person" && !d.Me).ToList();
        var list = new ColleagueCheckList(pool, Order(host), host.Prefs.Favorites(sub).ToHashSet(StringComparer.Ordinal),
            ext => { Toggle(host, ext); changed?.Invoke(); return host.Prefs.Favorites(sub).Contains(ext, StringComparer.Ordinal); },
            scope is { } where ? rows => { host.Prefs.SetColleagueOrder(sub, where.Organisation, where.Location, rows); Changed?.Invoke(); changed?.Invoke(); } : null);
        var content = new StackPanel();
        // Reset appears only when there is a scope to clear.
        if (scope is { } here)
        {
            var reset = Kit.TextButton(PhoneStrings.BrdOrderReset, "favorites_order_reset",
                () => { host.Prefs.ResetColleagueOrder(sub, here.Organisation, here.Location); list.Reset(); Changed?.Invoke(); changed?.Invoke(); });
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(reset);
        }
        content.Children.Add(list);
        await GarvoraDialogs.ShowAsync(shell, new GarvoraDialog { Title = PhoneStrings.ChooseColleagues, Content = content, PrimaryText = PhoneStrings.Done, ShowSecondary = false }.TestId("favorites_picker"));
    }
}
