/*
 * Persists one device id and secret per owner and location as a small JSON object in a platform
 * secret store, under a name derived from both ids.
 */
namespace VelreVan.Intercom;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;

public sealed class SecretStoreIntercomSecrets : IIntercomSecrets
{
    private ISecretStore _store;

    public SecretStoreIntercomSecrets(ISecretStore store) => _store = store;

    /// <summary>
    /// Characters other than ASCII letters, digits, '-', '.' and '_' become '_'. Example: owner "a
    /// b", location "x/1" gives "phone.intercom.a_b.x_1".
    /// </summary>
    public static string Name(string ownerId, string locationId) =>
        "phone.intercom." + new string((ownerId + "." + locationId).Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());

    public (string DeviceId, string Secret)? Load(string ownerId, string locationId)
    {
        string? t = _store.Read(Name(ownerId, locationId));
        if (t == null) return null;
        try
        {
            var j = JsonNode.Parse(t);
            string? did = (string?)j?["deviceId"], sec = (string?)j?["secret"];
            // A missing entry, unparsable JSON or an empty field all yield null.
            return did is { Length: > 0 } && sec is { Length: > 0 } ? (did, sec) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A null secret writes null instead of the JSON object.
    /// </summary>
    public void Save(string ownerId, string locationId, string deviceId, string? secret) =>
        _store.Write(Name(ownerId, locationId),
            secret == null ? null : new JsonObject { ["deviceId"] = deviceId, ["secret"] = secret }.ToJsonString());
}
