using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Voip;

/// <summary>
/// Пин TLS-сертификата листнера (garvora/transport.md §9):
/// sha256 SPKI, его состояние и необязательный срок действия.
/// </summary>
public sealed record TmPin(string Sha256, string State, string? NotAfter = null);

/// <summary>Листнер машины: имя/порт/протокол и пины его TLS-сертификата.</summary>
public sealed record TmListener(string Name, int Port, string Proto, IReadOnlyList<TmPin> Pins);

/// <summary>
/// Транспортный манифест машины (garvora/transport.md §9 + §16 XSD v1):
/// подписанное директорией описание машины — хосты/IP, TLS-листнеры
/// и пины их сертификатов. Манифест — внутренний транспортный, не бизнес-объект.
/// </summary>
public sealed record TransportManifest(
    int V, string Tenant, string MachineId, string MachineEpoch, string Rev,
    string IssuedAt, string NotBefore, string NotAfter,
    IReadOnlyList<string> Hosts, IReadOnlyList<string> Ips, IReadOnlyList<TmListener> Listeners,
    string IdentityKey, string? Successor)
{
    /// <summary>Листнер по порту (порт в манифесте — номером).</summary>
    public TmListener? Listener(int port) => Listeners.FirstOrDefault(l => l.Port == port);

    /// <summary>
    /// PinSet листнера машины: canonical-join sha256-SPKI его пинов.
    /// null — листнера нет.
    /// </summary>
    public string? PinSet(int port)
    {
        var l = Listener(port);
        // The pin states and expiry dates play no part in the set; only the sha256 values are
        // joined.
        return l == null ? null : TlsPin.Join(l.Pins.Select(p => p.Sha256));
    }

    /// <summary>
    /// Свежесть: now − skew ≤ notAfter — жёсткий стоп транзита без
    /// свежего подписанного манифеста.
    /// </summary>
    public bool Fresh(DateTimeOffset now)
        => TransportManifests.ParseTime(NotAfter) is { } after && now - TransportManifests.ClockSkew <= after;
}

/// <summary>
/// Транспортный trust-anchor тенанта (garvora/transport.md §4, §10): доверие
/// по этому ключу и его successors (§16.4).
/// `payload` — сырой signed body: подпись покрывает его байты как есть.
/// </summary>
public sealed record TransportTrust(string Tenant, string Key, IReadOnlyList<string> Successors,
    string? Rev = null, string? MachineEpoch = null, string? Payload = null)
{
    /// <summary>Bootstrap-trust тенанта по паре (tenant, key) без successors.</summary>
    public static TransportTrust Bootstrap(string tenant, string key)
        => new(tenant, key, Array.Empty<string>());

    /// <summary>Сравнение по значению; successors — поэлементно.</summary>
    public bool Equals(TransportTrust? o) => o != null && Tenant == o.Tenant && Key == o.Key
        && Successors.SequenceEqual(o.Successors) && Rev == o.Rev
        && MachineEpoch == o.MachineEpoch && Payload == o.Payload;

    /// <summary>
    /// Hash leaves out Successors and Payload; records equal under Equals still get equal hashes,
    /// since those fields only narrow equality further.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Tenant, Key, Rev, MachineEpoch);

    /// <summary>Проводное представление.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        // Tenant and key are always written; FromJson rejects an object without a non-empty key
        // and reads a missing tenant as an empty string.
        var o = new System.Text.Json.Nodes.JsonObject { ["tenant"] = Tenant, ["key"] = Key };
        // An empty successor list is left out of the JSON, and FromJson reads a missing array back
        // as an empty list, so the round trip keeps equality.
        if (Successors.Count > 0)
            o["successors"] = new System.Text.Json.Nodes.JsonArray(
                Successors.Select(s => (System.Text.Json.Nodes.JsonNode?)s).ToArray());
        // Optional fields are written only when set, so an absent property reads back as null
        // rather than as an empty string.
        if (Rev != null) o["rev"] = Rev;
        if (MachineEpoch != null) o["machineEpoch"] = MachineEpoch;
        if (Payload != null) o["payload"] = Payload;
        return o;
    }

    /// <summary>Снапшот из прилетевшего JSON; null — нет объекта или key.</summary>
    public static TransportTrust? FromJson(System.Text.Json.Nodes.JsonObject? o)
    {
        // A null object and a missing or empty key both give null, so callers cannot tell the two
        // apart.
        var key = o == null ? null : PaWire.Str(o, "key");
        if (key == null || key.Length == 0) return null;
        // Successor entries that PaWire.Str does not read as strings are dropped rather than
        // failing the whole snapshot.
        var suc = o!["successors"] is System.Text.Json.Nodes.JsonArray arr
            ? arr.Select(PaWire.Str).OfType<string>().ToList()
            : new List<string>();
        return new TransportTrust(PaWire.Str(o, "tenant") ?? "", key, suc,
            PaWire.Str(o, "rev"), PaWire.Str(o, "machineEpoch"), PaWire.Str(o, "payload"));
    }
}

/// <summary>FAIL-CLOSED ошибки сбора/проверки транспортного манифеста (§16.5.1).</summary>
public sealed class TransportManifestException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
