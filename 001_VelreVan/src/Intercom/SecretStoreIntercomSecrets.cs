using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
namespace VelreVan.Intercom
{

	/// <summary>Per-(ownerId,locationId) intercom secret vault.
	/// Platform callers construct via
	/// <see cref="SettingsServices.CreateIntercomSecrets(ISecretStore)"/> (VMs never
	/// <c>new</c> impls). BOTH "not enrolled" and "storage unavailable" read as
	/// <c>null</c> (IcDevices gist: only "authorized" is secret) — callers must NOT
	/// say "not enrolled" on a storage error. <c>Save(.., null)</c> REVOKES
	/// the slot's platform material.</summary>
	public sealed class SecretStoreIntercomSecrets : IIntercomSecrets
	{
		private readonly ISecretStore secretStore;

		/// <summary>Wrap a platform secret store.</summary>
		public SecretStoreIntercomSecrets(ISecretStore store) => secretStore = store;

		/// <summary>Stable slot name per (owner,point): the prefix plus
		/// <c>ownerId.locationId</c> with unsafe characters replaced by
		/// <c>_</c>; when that name is longer than 64 characters or not all
		/// lowercase, a SHA-256 digest of both identifiers is used instead.</summary>
		public static string Name(string ownerId, string locationId) =>
			SafeName("phone.intercom.", ownerId, locationId);

		internal static string SafeName(string prefix, string ownerId, string locationId)
		{
			var raw = ownerId + "." + locationId;
			// Anything other than ASCII letters, digits, '-', '.' and '_' becomes '_'. Uppercase
			// survives here but fails the lowercase test below, which switches to the digest form.
			var safe = prefix + new string(raw.Select(c =>
				char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
			// The prefix takes 15 of the 64 characters, leaving 49 for both identifiers and the
			// dot.
			if (safe.Length <= 64 && safe.All(c =>
				c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.'))
			{
				return safe;
			}
			// The digest covers the raw identifiers joined by a newline, not the sanitized name.
			var digest = System.Convert.ToHexStringLower(
				System.Security.Cryptography.SHA256.HashData(
					System.Text.Encoding.UTF8.GetBytes(ownerId + "\n" + locationId)));
			// 38 hex characters keep the name at 15 + 2 + 38 = 55, under the 64 limit.
			return prefix + "h-" + digest[..38];
		}

		/// <summary>Malformed stored material → <c>null</c> (caller heals via
		/// <c>ic_codes</c> 401 + re-enroll); a missing slot is the same
		/// <c>null</c>.</summary>
		public (string DeviceId, string Secret)? Load(string ownerId, string locationId)
		{
			// A null read covers both a missing slot and an unavailable store, and both surface as
			// null.
			var raw = secretStore.Read(Name(ownerId, locationId));
			if (raw == null) { return null; }
			try
			{
				var node = JsonNode.Parse(raw);
				var id = (string)node?["deviceId"];
				// The secret is read only when a device id is present; both must be non-empty for
				// a hit.
				var sec = id is { Length: > 0 } ? (string)node?["secret"] : null;
				return id is { Length: > 0 } && sec is { Length: > 0 }
					? (id, sec) : null;
			}
			catch (JsonException) { return null; }
		}

		/// <summary>Write/replace; <c>null</c> secret = REVOKE (material
		/// deleted — the next probe reads "walked away", no ws); write failure
		/// is left to the platform store (caller's next enroll re-saves).</summary>
		public void Save(string ownerId, string locationId, string deviceId, string secret) =>
			secretStore.Write(Name(ownerId, locationId),
				secret == null ? null : new JsonObject { ["deviceId"] = deviceId, ["secret"] = secret }.ToJsonString());
	}
}
