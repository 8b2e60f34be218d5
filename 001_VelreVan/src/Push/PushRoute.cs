using VelreVan.Device;

namespace VelreVan.Push;

/// <summary>
/// Match a push data message to a bound device by its connection id.
/// Pure and synchronous: an empty or unmatched connection id matches
/// nothing, and a brand narrows a device that holds several bindings.
/// </summary>
public static class PushRoute
{
    /// <summary>
    /// What the routing makes of a push message.
    /// </summary>
    /// <param name="Kind">The verdict.</param>
    /// <param name="Account">The matched binding, when found.</param>
    /// <param name="ByBrand">
    /// The winner was picked by its brand.
    /// </param>
    public sealed record Result(
        PushRouteKind Kind,
        PhoneDeviceAccount? Account = null,
        bool ByBrand = false);

    /// <summary>
    /// Find the binding a push belongs to. A binding without a
    /// connection id matches nothing, and with nothing matching the
    /// verdict is None. Without a brand the first match wins; with one,
    /// a match on that brand wins, otherwise a single match is taken
    /// and several are foreign.
    /// </summary>
    public static Result Resolve(
        IEnumerable<PhoneDeviceAccount> bindings, string? brand,
        string connectionId)
    {
        // A binding with a null or empty connection id is skipped even when the push id is empty
        // too, so an empty id can never match.
        var matched = bindings
            .Where(b => !string.IsNullOrEmpty(b.ConnectionId)
                && b.ConnectionId == connectionId)
            .ToList();
        if (matched.Count == 0)
            return new Result(PushRouteKind.None);
        var br = CallPush.CleanBrand(brand);
        // A brand that cleans to null counts as no brand, so the first match wins.
        if (br is null)
            return new Result(PushRouteKind.Found, matched[0]);
        var byBrand = matched.FirstOrDefault(b => b.Brand == br);
        if (byBrand is not null)
            return new Result(PushRouteKind.Found, byBrand, true);
        // Several matches with none on this brand gives Foreign rather than a guess. A single
        // match is kept even when its brand differs.
        return matched.Count == 1
            ? new Result(PushRouteKind.Found, matched[0])
            : new Result(PushRouteKind.Foreign);
    }
}
