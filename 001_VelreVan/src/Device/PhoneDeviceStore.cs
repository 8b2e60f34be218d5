using System.Text.Json;
using Garvora.Core.Platform;
using VelreVan.Api;
using VelreVan.Push;

namespace VelreVan.Device;

/// <summary>
/// The desktop's persistence for everything the device flow produces: the
/// signed-in account, the other connected accounts, the device id, the
/// do-not-disturb state and the last known place of each company.
///
/// Backed by an ISecretStore, which holds strings only.
/// </summary>
public sealed class PhoneDeviceStore(ISecretStore secrets)
{
	/// <summary>
	/// Stored data is read back by these keys. Renaming one makes existing values unreachable.
	/// </summary>
	internal const string AccountKey = "phone.device.account";
	internal const string LinesKey = "phone.device.lines";
	internal const string DeviceIdKey = "phone.device.id";
	internal const string HeldOffKey = "phone.device.held-off";
	internal const string LossesKey = "phone.device.place-losses";

	/// <summary>
	/// Set once <see cref="MigrateBrandKeys"/> has stamped the connected set, so
	/// that it never runs a second time.
	/// </summary>
	internal const string BrandMigrationKey = "phone.keys.brand-migration";

	/// <summary>Whether <see cref="MigrateBrandKeys"/> has already run.</summary>
	public bool BrandMigrated => secrets.Read(BrandMigrationKey) == "1";

	/// <summary>
	/// One-shot: stamp the session's brand onto every stored account that has no
	/// brand yet.
	/// </summary>
	/// <param name="sessionBrand">
	/// The brand the restored session runs for. A brand that cleans to nothing
	/// throws <see cref="ArgumentException"/>.
	/// </param>
	/// <returns>How many records it stamped — 0 once the migration has run.</returns>
	public int MigrateBrandKeys(string sessionBrand)
	{
		if (BrandMigrated)
			return 0;
		// This throws before anything is written, so a bad brand neither stamps records nor sets
		// the flag.
		if (CallPush.CleanBrand(sessionBrand) is not { } brand)
			throw new ArgumentException("brand", nameof(sessionBrand));

		var stamped = 0;

		if (Load() is { Brand: null } view)
		{
			Save(view with { Brand = brand });
			stamped++;
		}

		var others = LoadOthers();
		if (others.Any(o => o.Brand is null))
		{
			stamped += others.Count(o => o.Brand is null);
			SaveOthers([.. others.Select(o => o.Brand is null ? o with { Brand = brand } : o)]);
		}

		// The flag is written only after both sets are saved, so a failure part-way leaves it
		// unset and the next call runs again. A rerun only touches accounts whose brand is still
		// null, so nothing is stamped twice.
		secrets.Write(BrandMigrationKey, "1");
		return stamped;
	}

	/// <summary>
	/// Repair stored accounts whose brand differs from the one brand their owner
	/// is known to have. An account whose owner has no brand or several brands in
	/// <paramref name="brandsOfOwner"/> is left as it is.
	/// </summary>
	/// <returns>How many records it changed.</returns>
	public int ReconcileBrands(Func<string, IReadOnlyCollection<string>> brandsOfOwner)
	{
		var repaired = 0;

		if (Load() is { } view)
		{
			var fixedView = Repair(view);
			// Records compare by value, so an account that needs no repair is not rewritten or
			// counted.
			if (fixedView != view)
			{
				Save(fixedView);
				repaired++;
			}
		}

		var others = LoadOthers();
		var fixedOthers = others.Select(Repair).ToList();
		// Select keeps order and count, so index i in fixedOthers lines up with the same account
		// in others.
		var changed = fixedOthers.Where((a, i) => a != others[i]).Count();
		if (changed > 0)
		{
			SaveOthers(fixedOthers);
			repaired += changed;
		}

		return repaired;

		PhoneDeviceAccount Repair(PhoneDeviceAccount a)
		{
			var brands = brandsOfOwner(a.OwnerId);
			// Only an owner with exactly one brand is applied. With zero or several brands, the
			// account keeps whatever brand it has.
			return brands.Count == 1 && brands.First() is var brand && brand != a.Brand
				? a with { Brand = brand }
				: a;
		}
	}

	/// <summary>
	/// A stable random id for this device, created on first use and kept from
	/// then on.
	/// </summary>
	public string DeviceId()
	{
		var existing = secrets.Read(DeviceIdKey);
		// An empty stored value counts as absent, and a new id replaces it.
		if (existing is { Length: > 0 })
			return existing;
		// The "N" format gives 32 hex digits with no hyphens, so the id is 36 characters long.
		var fresh = "win-" + Guid.NewGuid().ToString("N");
		secrets.Write(DeviceIdKey, fresh);
		return fresh;
	}

	/// <summary>
	/// The signed-in account that owns this window. Every other connected
	/// account lives in <see cref="LoadOthers"/>.
	/// </summary>
	public PhoneDeviceAccount? Load() =>
		PhoneDeviceAccount.Decode(secrets.Read(AccountKey));

	public void Save(PhoneDeviceAccount account) =>
		secrets.Write(AccountKey, account.Encode());

	/// <summary>
	/// Every connected account this install still has on disk other than the
	/// one returned by <see cref="Load"/>. Stored as one JSON array of encoded
	/// accounts, since the secret store holds strings only.
	/// </summary>
	public IReadOnlyList<PhoneDeviceAccount> LoadOthers()
	{
		var raw = secrets.Read(LinesKey);
		if (string.IsNullOrWhiteSpace(raw))
			return [];
		try
		{
			using var doc = JsonDocument.Parse(raw);
			// A root that is not an array, elements that are not strings, and entries that decode
			// to null are all dropped rather than failing the whole load.
			return doc.RootElement.ValueKind is not JsonValueKind.Array
				? []
				: [
					..doc.RootElement.EnumerateArray()
						.Select(e => e.ValueKind is JsonValueKind.String
							? PhoneDeviceAccount.Decode(e.GetString())
							: null)
						.OfType<PhoneDeviceAccount>(),
				];
		}
		catch (JsonException)
		{
			// Unparseable data reads as no accounts. The next SaveOthers overwrites it.
			return [];
		}
	}

	/// <summary>
	/// Replaces the whole set. Empty removes the key.
	/// </summary>
	public void SaveOthers(IReadOnlyList<PhoneDeviceAccount> others)
	{
		if (others.Count == 0)
		{
			secrets.Delete(LinesKey);
			return;
		}
		secrets.Write(
			LinesKey,
			new System.Text.Json.Nodes.JsonArray(
				others.Select(a => (System.Text.Json.Nodes.JsonNode)
					System.Text.Json.Nodes.JsonValue.Create(a.Encode())).ToArray()).ToJsonString());
	}

	/// <summary>
	/// The do-not-disturb state the user asked for — per install, not per account.
	/// </summary>
	public bool HeldOff() => secrets.Read(HeldOffKey) == "1";

	public void SetHeldOff(bool on)
	{
		if (on) secrets.Write(HeldOffKey, "1");
		else secrets.Delete(HeldOffKey);
	}

	// ---------------------------------------------------------------- place losses

	/// <summary>
	/// Where each company was last seen, one record per owner id and location id.
	/// </summary>
	public IReadOnlyList<PlaceLoss> Losses()
	{
		var raw = secrets.Read(LossesKey);
		if (string.IsNullOrWhiteSpace(raw))
			return [];
		try
		{
			using var doc = JsonDocument.Parse(raw);
			return doc.RootElement.ValueKind is not JsonValueKind.Array
				? []
				: [.. doc.RootElement.EnumerateArray().Select(PlaceLoss.FromJson).OfType<PlaceLoss>()];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	public void AddLoss(PlaceLoss loss)
	{
		// Any record with the same owner id and location id is dropped before the new one is
		// appended, so the newest entry for that pair sits last.
		var losses = Losses()
			.Where(l => l.OwnerId != loss.OwnerId || l.LocationId != loss.LocationId)
			.Append(loss)
			.ToList();
		secrets.Write(
			LossesKey,
			new System.Text.Json.Nodes.JsonArray(
				losses.Select(l => (System.Text.Json.Nodes.JsonNode?)l.ToJson()).ToArray()).ToJsonString());
	}

	/// <summary>
	/// Forgets every place record.
	/// </summary>
	public void ClearLosses() => secrets.Delete(LossesKey);

	/// <summary>
	/// Forgets the signed-in account. The device id is deliberately kept, so
	/// that one device stays the same device.
	/// </summary>
	public void ClearView() => secrets.Delete(AccountKey);

	/// <summary>
	/// Forgets every account this install holds. The device id is kept.
	/// </summary>
	public void Clear()
	{
		// The device id, the do-not-disturb state and the place records stay in place.
		secrets.Delete(AccountKey);
		secrets.Delete(LinesKey);
	}
}
