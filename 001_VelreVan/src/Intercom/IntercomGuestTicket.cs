/*
 * Reads a guest ticket from JSON; absent or mistyped times become 0, and redeemed is true only for
 * a literal JSON true.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

public sealed record IntercomGuestTicket(string Url, long TicketExpiresAt, long Until, bool Redeemed, string StaffLang, string Lang)
{
    public static IntercomGuestTicket Parse(JsonElement e) => new(
        Url: IntercomDevice.Str(e, "url"),
        TicketExpiresAt: Long(e, "ticketExpiresAt"),
        Until: Long(e, "until"),
        Redeemed: e.TryGetProperty("redeemed", out var r) && r.ValueKind == JsonValueKind.True,
        StaffLang: IntercomDevice.Str(e, "staffLang"),
        Lang: IntercomDevice.Str(e, "lang"));

    /// <summary>
    /// Zero when the key is missing, not a number, or not an Int64, such as 1.5.
    /// </summary>
    private static long Long(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : 0;
}
