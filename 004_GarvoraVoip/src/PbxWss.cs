using System.Net.Security;

namespace Garvora.Voip;

/// <summary>
/// Конечная точка WSS активной АТС: хост, порт, адреса и либо набор пинов манифеста,
/// либо имя публичного CA.
/// </summary>
public sealed record PbxWssEndpoint(
    string Host, int Port, IReadOnlyList<string> Ips, string? PinSet, string? PublicCaName = null)
{
    /// <summary>
    /// Ips are compared in order, so the same addresses listed differently make unequal endpoints.
    /// </summary>
    public bool Equals(PbxWssEndpoint? o) =>
        o is not null && Host == o.Host && Port == o.Port && Ips.SequenceEqual(o.Ips)
        && PinSet == o.PinSet && PublicCaName == o.PublicCaName;

    /// <summary>
    /// Ips are left out of the hash; equal records still hash equally because every other compared
    /// field is included.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Host, Port, PinSet, PublicCaName);

    /// <summary>Решение по сертификату: пины манифеста, иначе обычная цепочка публичного CA,
    /// иначе отказ.</summary>
    public TlsPin.Verdict Decide(byte[] leafDer, SslPolicyErrors errors)
    {
        // When a pin set exists, chain errors are ignored entirely and only the pins decide.
        if (PinSet != null) return TlsPin.Decide(leafDer, TlsPin.PolicyOf(PinSet));
        if (PublicCaName != null)
            return errors != SslPolicyErrors.None
                ? new TlsPin.Verdict(false, $"публичный CA: {errors}")
                : new TlsPin.Verdict(true, null);
        return new TlsPin.Verdict(false, "нет доверенного пина АТС");
    }

    /// <summary>Из манифеста: набор пинов для порта и первый непустой хост (иначе запасной).</summary>
    public static PbxWssEndpoint? FromManifest(TransportManifest? m, string? fallbackHost, int port = 443)
    {
        // No pin set for the port means no endpoint at all, even if hosts are listed.
        var pinSet = m?.PinSet(port);
        if (pinSet == null) return null;
        // Empty hosts are skipped; whitespace-only ones are not, and fall to the whitespace check
        // below, which rejects without trying the fallback.
        var host = m!.Hosts.FirstOrDefault(h => h.Length > 0) ?? fallbackHost;
        return !string.IsNullOrWhiteSpace(host)
            ? new PbxWssEndpoint(host.Trim(), port, m.Ips, pinSet)
            : null;
    }

    public override string ToString() =>
        $"PbxWssEndpoint({Host}:{Port}, ips={Ips.Count}, {(PinSet != null ? "pin" : PublicCaName != null ? "ca" : "none")})";
}

/// <summary>Чем закончился сеанс WSS к АТС.</summary>
public abstract record PbxSocketEnd
{
    /// <summary>Отказ: HTTP-статус (если был), несовпадение пина, подробность.</summary>
    public sealed record Rejected(int? Status, bool PinMismatch, string? Detail) : PbxSocketEnd;

    /// <summary>Закрытие: код закрытия WebSocket (если был) и причина.</summary>
    public sealed record Closed(int? Code, string? Reason) : PbxSocketEnd;
}
