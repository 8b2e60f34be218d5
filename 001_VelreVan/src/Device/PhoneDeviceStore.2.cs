/*
 * Keeps the softphone's enrollment state in an ISecretStore under fixed keys: a device id minted
 * once, the primary account in the encoded JSON form, the other lines as a JSON array of those
 * strings, a held-off flag, and a list of place-loss records. Readers treat a missing, blank or
 * malformed value as empty or null rather than failing. Writers delete a key when there is nothing
 * to keep. Clear drops the primary account and the other lines but keeps the device id, held-off
 * flag and losses; ClearView drops only the primary account.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using VelreVan.Api;

namespace VelreVan.Device;

/// <summary>The Softphone's own record of its inbound connection — the device id and the
/// server-computed <see cref="PhoneDeviceAccount"/> lines.</summary>
public sealed class PhoneDeviceStore
{
    private readonly ISecretStore secrets;

    internal const string AccountKey = "phone.device.account";
    internal const string LinesKey = "phone.device.lines";
    internal const string DeviceIdKey = "phone.device.id";
    internal const string HeldOffKey = "phone.device.held-off";
    internal const string LossesKey = "phone.device.place-losses";

    public PhoneDeviceStore(ISecretStore secrets) =>
        this.secrets = secrets;

    /// <summary>This install's device id — a random one is minted and stored on first use,
    /// then reused.</summary>
    public string DeviceId()
    {
        // A stored but empty id counts as absent, and a new one is minted.
        if (secrets.Read(DeviceIdKey) is { Length: > 0 } id)
        {
            return id;
        }
        // The "N" format gives 32 hex digits without hyphens, so the id looks like "win-" followed
        // by those digits.
        var created = $"win-{Guid.NewGuid():N}";
        secrets.Write(DeviceIdKey, created);
        return created;
    }

    /// <summary>
    /// Yields null both when nothing is stored and when Decode rejects the stored text.
    /// </summary>
    public PhoneDeviceAccount? Load() => PhoneDeviceAccount.Decode(secrets.Read(AccountKey));

    public void Save(PhoneDeviceAccount account) => secrets.Write(AccountKey, account.Encode());

    /// <summary>The other places the same connection serves; the primary account is not
    /// repeated here.</summary>
    public IReadOnlyList<PhoneDeviceAccount> LoadOthers()
    {
        var raw = secrets.Read(LinesKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<PhoneDeviceAccount>();
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Entries that are not strings or fail to decode are dropped one by one, so a single
            // bad line does not hide the rest.
            return doc.RootElement.ValueKind != JsonValueKind.Array
                ? Array.Empty<PhoneDeviceAccount>()
                : doc.RootElement.EnumerateArray()
                    .Select(e => e.ValueKind == JsonValueKind.String ? PhoneDeviceAccount.Decode(e.GetString()) : null)
                    .OfType<PhoneDeviceAccount>()
                    .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<PhoneDeviceAccount>();
        }
    }

    public void SaveOthers(IReadOnlyList<PhoneDeviceAccount> others)
    {
        // An empty list deletes the key instead of storing "[]"; both read back as an empty list.
        if (others.Count == 0)
        {
            secrets.Delete(LinesKey);
            return;
        }
        // Each account is stored as a JSON string inside the array, matching the string check in
        // LoadOthers.
        secrets.Write(LinesKey, new JsonArray(others.Select(o => (JsonNode?)JsonValue.Create(o.Encode())).ToArray()).ToJsonString());
    }

    // ─── Held-off flag and place-loss records ───────────────────────────────────
    public bool HeldOff() => secrets.Read(HeldOffKey) == "1";

    /// <summary>
    /// Only the exact value "1" reads as on, so turning the flag off deletes the key.
    /// </summary>
    public void SetHeldOff(bool on)
    {
        if (on)
        {
            secrets.Write(HeldOffKey, "1");
        }
        else
        {
            secrets.Delete(HeldOffKey);
        }
    }

    public IReadOnlyList<PlaceLoss> Losses()
    {
        var raw = secrets.Read(LossesKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<PlaceLoss>();
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Entries for which PlaceLoss.FromJson returns null are dropped.
            return doc.RootElement.ValueKind != JsonValueKind.Array
                ? Array.Empty<PlaceLoss>()
                : doc.RootElement.EnumerateArray()
                    .Select(PlaceLoss.FromJson)
                    .OfType<PlaceLoss>()
                    .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<PlaceLoss>();
        }
    }

    public void AddLoss(PlaceLoss loss)
    {
        // Any earlier loss for the same owner and location pair is replaced, and the new one goes
        // last; e.g. stored (A,1),(A,2) plus a new (A,1) gives (A,2),(A,1).
        var next = Losses().Where(l => l.OwnerId != loss.OwnerId || l.LocationId != loss.LocationId).Append(loss).ToList();
        secrets.Write(LossesKey, new JsonArray(next.Select(l => (JsonNode?)l.ToJson()).ToArray()).ToJsonString());
    }

    public void ClearLosses() => secrets.Delete(LossesKey);

    /// <summary>Drops only the primary account; the related lines are left intact.</summary>
    public void ClearView() => secrets.Delete(AccountKey);

    public void Clear()
    {
        secrets.Delete(AccountKey);
        secrets.Delete(LinesKey);
    }
}
