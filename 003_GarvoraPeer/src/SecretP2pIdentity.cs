/*
 * Keeps the device's two P-256 keys, one for signing and one for DH, as a versioned JSON record in
 * the secret store. The record is read and validated when present, or generated and written on
 * first use.
 */
using System.Security.Cryptography;
using Garvora.Core.Platform;

namespace Garvora.Peer;

/// <summary>IP2pIdentity в хранилище секретов: два P-256 ключа устройства (подпись и DH) под именем <c>p2p-identity</c>; при отсутствии создаются и сохраняются.</summary>
public static class SecretP2pIdentity
{
    public const string DefaultName = "p2p-identity";

    public static IP2pIdentity LoadOrCreate(ISecretStore secrets, string name = DefaultName)
    {
        // A damaged record throws instead of being replaced, so an unreadable identity is never
        // silently overwritten with new keys.
        if (secrets.Read(name) is { } text) return Parse(text) ?? throw new InvalidDataException("p2p: ключ устройства повреждён");
        (byte[] sign, _) = P256.Generate();
        (byte[] dh, _) = P256.Generate();
        // The first element of each generated pair is saved as base64url, with version 1, in the
        // same format that Parse reads back.
        secrets.Write(name, PJson.Encode(PJson.Obj(("v", 1L), ("sign", P2pBytes.B64u(sign)), ("dh", P2pBytes.B64u(dh)))));
        return new SoftIdentity(sign, dh);
    }

    public static void Delete(ISecretStore secrets, string name = DefaultName) => secrets.Delete(name);

    private static SoftIdentity? Parse(string text)
    {
        var o = PJson.ParseObject(text);
        if (o is null || SchemaKit.Int(o.GetValueOrDefault("v")) != 1) return null;
        byte[]? sign = P2pBytes.Unb64uOrNull(o.GetValueOrDefault("sign") as string);
        byte[]? dh = P2pBytes.Unb64uOrNull(o.GetValueOrDefault("dh") as string);
        // Both values must decode to exactly 32 bytes, otherwise the record counts as damaged.
        if (sign is not { Length: 32 } || dh is not { Length: 32 }) return null;
        try
        {
            return new SoftIdentity(sign, dh);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException)
        {
            // If SoftIdentity rejects the bytes, this returns null, which LoadOrCreate turns into
            // InvalidDataException.
            return null;
        }
    }
}
