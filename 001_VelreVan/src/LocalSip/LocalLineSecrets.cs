namespace VelreVan.LocalSip;

using Garvora.Core.Platform;
using Garvora.Voip.Local;

/// <summary>
/// Секрет линии в секретном хранилище, внутренний ключ — sip-local-&lt;id&gt;.
/// </summary>
public sealed class LocalLineSecrets(ISecretStore store, string scheme, bool persistent)
{
    public string Scheme { get; } = scheme;
    public bool Persistent { get; } = persistent;

    /// <summary>
    /// The first six characters are cut without checking them: "local:abc" becomes "sip-local-abc",
    /// and a shorter id throws.
    /// </summary>
    private static string KeyOf(string lineId) =>
        "sip-local-" + lineId["local:".Length..];

    public string? Read(LocalLine l)
    {
        string? r = l.SecretRef;
        // Ordinal prefix match. A ref with another scheme returns null.
        if (r == null || !r.StartsWith(Scheme + ":", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            return store.Read(r[(Scheme.Length + 1)..]);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;               // неизвестен или заблокирован — пароля нет
        }
    }

    /// <summary>Записывает пароль и возвращает ссылку на секрет для записи в файл.</summary>
    public string Write(string lineId, string password)
    {
        string key = KeyOf(lineId);
        store.Write(key, password);
        // Produces exactly the form Read accepts.
        return Scheme + ":" + key;
    }

    public void Delete(string lineId)
    {
        try
        {
            // Failures are swallowed, so removing a line does not depend on the store.
            store.Delete(KeyOf(lineId));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
}
