using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelreVan.Api;

/// <summary>
/// One place a device can connect to: a location or extension together with
/// its device limits and owning account.
/// </summary>
public sealed record PhonePlace(
    string LocationId,
    string Name,
    string Telephony,
    string Extension,
    string DisplayName,
    bool Allowed,
    PhonePlaceBlock Block,
    int MaxDevices,
    int Devices,
    bool ThisDeviceConnected,
    string OwnerId = "",
    string? OwnerName = null)
{
    /// <summary>Projected location built from <see cref="LocationId"/> and <see cref="Name"/>.</summary>
    public PhoneLocation Location => new PhoneLocation(LocationId, Name);

    /// <summary>Stable identity across buckets: "{ownerId}:{locationId}", or the location id alone without an owner.</summary>
    public string Key => OwnerId.Length > 0
        ? $"{OwnerId}:{LocationId}"
        : LocationId;

    /// <summary>The brand (contour) whose API lists this place; "" for the main one until discovery sets it.</summary>
    public string Brand { get; init; } = "";

    /// <summary>Identity across brands: the <see cref="PlaceRef"/> key of brand, owner and location.</summary>
    public string PlaceKey => PlaceRef.Of(Brand, OwnerId, LocationId).Key;
}

/// <summary>
/// One bucket of places — all places a given staff account owns.
/// </summary>
public sealed record PhonePlaceGroup(
    string OwnerId,
    string Title,
    IReadOnlyList<PhonePlace> Places);

/// <summary>
/// One staff/service account that can sign in on this device.
/// </summary>
public sealed record PhoneStaffAccount(
    string OwnerSub,
    string Role,
    bool Primary,
    string Email,
    string Name);

/// <summary>
/// Seat auth summary: the accounts that can sign into this seat and which
/// one is active.
/// </summary>
public sealed record PhoneStaffAccounts(
    IReadOnlyList<PhoneStaffAccount> Accounts,
    string? ActiveOwner)
{
    /// <summary>Per-seat owner-slot cap.</summary>
    public const int MaxOwners = 10;

    /// <summary>Parses the staff accounts body; null when malformed.</summary>
    public static PhoneStaffAccounts? Parse(string json)
    {
        // Blank input is rejected before parsing so that it returns null instead of raising a
        // parse error.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Only JSON syntax errors are turned into null here; any other exception from the helpers
        // propagates to the caller.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A reply without an "accounts" array counts as malformed and yields null, while an
            // empty array yields an empty, non-null result.
            if (root.ValueKind != JsonValueKind.Object
                || PhoneJson.Prop(root, "accounts") is not { ValueKind: JsonValueKind.Array })
            {
                return null;
            }

            var accounts = PhoneJson.Objects(root, "accounts")
                .Select(a =>
                {
                    var ownerSub = PhoneJson.Str(a, "ownerSub");
                    // Entries without an owner sub are dropped rather than failing the whole
                    // reply, because the owner sub is the account's identity.
                    if (string.IsNullOrEmpty(ownerSub))
                        return null;

                    return new PhoneStaffAccount(
                        ownerSub,
                        PhoneJson.Str(a, "role"),
                        PhoneJson.Bool(a, "primary") ?? false,
                        PhoneJson.Str(a, "email"),
                        PhoneJson.Str(a, "name"));
                })
                .OfType<PhoneStaffAccount>()
                .ToList();

            // A missing "activeOwner" is passed through unchanged, so callers must cope with no
            // active account.
            return new PhoneStaffAccounts(accounts, PhoneJson.Str(root, "activeOwner"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accounts other than <paramref name="activeOwner"/> (or <see cref="ActiveOwner"/>),
    /// de-duplicated and capped at <see cref="MaxOwners"/>.
    /// </summary>
    public IReadOnlyList<string> OtherOwners(string? activeOwner = null)
    {
        var active = activeOwner ?? ActiveOwner;
        // Owner ids are compared ordinally, both against the active owner and when removing
        // duplicates; the de-duplication keeps the first occurrence, so reply order decides which
        // ten survive the cap. With a null active owner no non-null id is filtered out.
        return Accounts
            .Select(a => a.OwnerSub)
            .Where(o => o != active)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxOwners)
            .ToList();
    }
}

/// <summary>Parsed places response.</summary>
public sealed record PhonePlacesResult(
    string OwnerId,
    bool Owner,
    string NextAction,
    IReadOnlyList<PhonePlace> Places);
