using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelreVan.Api;

/// <summary>
/// PBX から payload の <c>ice_servers</c> に載る 1 件分の WebRTC ICE サーバ設定。
/// </summary>
public sealed record PhoneIceServer(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null,
    int? TtlSec = null)
{
    /// <summary>いずれかの URL が <c>turn:</c> / <c>turns:</c> なら true。</summary>
    public bool IsTurn =>
        Urls.Any(u => u.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) ||
                      u.StartsWith("turns:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Urls は要素ごとに比較する。</summary>
    public bool Equals(PhoneIceServer? o) =>
        o is not null
        && Urls.SequenceEqual(o.Urls)
        && Username == o.Username
        && Credential == o.Credential
        && TtlSec == o.TtlSec;

    /// <summary>
    /// Credential is left out of the hash but compared in Equals, which stays consistent because
    /// equal records still hash alike. Joining the Urls makes equal lists give equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(string.Join(",", Urls), Username, TtlSec);

    /// <summary>credential は伏せて表示する。</summary>
    public override string ToString() =>
        "PhoneIceServer(urls=[" + string.Join(", ", Urls) + "]"
        + (Username is null ? "" : ", username=" + Username)
        + (Credential is null ? "" : ", credential=***")
        + (TtlSec is int ttl ? $", ttlSec={ttl}" : "")
        + ")";
}

/// <summary>
/// PBX が <c>POST /device/connect</c> で発行する <c>tls</c> 情報。
/// </summary>
public sealed record PhoneDeviceTls
{
    /// <summary>TLS listener の port。</summary>
    public int Port { get; init; }

    /// <summary>leaf cert の SHA-256 fingerprint (lowercase hex, 64 文字)。</summary>
    public string Sha256 { get; init; }

    public PhoneDeviceTls(int Port, string Sha256)
    {
        this.Port = Port;
        this.Sha256 = Sha256;
    }

    public static PhoneDeviceTls? Of(int? port, string? sha256)
    {
        // A null port or one outside 1..65535 rejects the whole TLS block rather than clamping it.
        if (port is not ( >= 1 and <= 65535 ))
        {
            return null;
        }

        // Colon-separated and uppercase forms are accepted: "AB:CD:…" with 32 pairs (95 chars)
        // becomes 64 lowercase hex chars.
        var fingerprint = sha256?.Trim().Replace(":", "").ToLowerInvariant();
        if (fingerprint is null || fingerprint.Length != 64
            || !fingerprint.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
        {
            return null;
        }

        // The pattern above already excluded null, so Value cannot throw here.
        return new PhoneDeviceTls(port!.Value, fingerprint);
    }
}

/// <summary>
/// PBX が <c>POST /device/connect</c> で発行する <c>pbx_direct</c> 情報。
/// </summary>
public sealed record PhonePbxDirect
{
    /// <summary>PBX の identity key。</summary>
    public string IdentityKey { get; init; }

    /// <summary>opaque な transport manifest。</summary>
    public string TransportManifest { get; init; }

    /// <summary>PBX の host 名。</summary>
    public string? Host { get; init; }

    /// <summary>SIP 用の path。</summary>
    public string? SipPath { get; init; }

    public PhonePbxDirect(string IdentityKey, string TransportManifest,
        string? Host = null, string? SipPath = null)
    {
        this.IdentityKey = IdentityKey;
        this.TransportManifest = TransportManifest;
        this.Host = Host;
        this.SipPath = SipPath;
    }

    /// <summary>
    /// body から取り出した生の部品を検証して <see cref="PhonePbxDirect"/> にする。
    /// key が不正なら null。manifest・host・sipPath が不正ならその値だけ null にする。
    /// </summary>
    public static PhonePbxDirect? Of(string? key, string? manifest,
        string? host = null, string? sipPath = null)
    {
        var k = key?.Trim();
        // The key is required: after trimming it must be 1..256 chars of ASCII letters, digits,
        // '-' or '_', otherwise there is no direct-connection info at all.
        if (string.IsNullOrEmpty(k) || k.Length > 256 || !k.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return null;
        }
        var m = manifest?.Trim();
        var h = host?.Trim().ToLowerInvariant();
        // A host that is empty after trimming, longer than 253 chars, or has characters outside
        // letters, digits, '-' and '.' is dropped while the rest is kept.
        if (h is not null &&
            (h.Length == 0 || h.Length > 253 ||
             !h.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')))
        {
            h = null;
        }
        // SipPath is kept only when a valid host survived and the trimmed value is exactly "/sip";
        // any other path becomes null.
        var sp = h is null ? null
            : sipPath?.Trim() == "/sip" ? "/sip" : null;

        // An empty or missing manifest, or one longer than 6144 chars, is passed on as null.
        return new PhonePbxDirect(k,
            string.IsNullOrEmpty(m) || m.Length > 6144 ? null : m,
            h, sp);
    }
}

/// <summary>
/// <c>POST /device/connect</c> の result (= <c>PhoneDeviceConnectResult</c>) に対応する C# mirror。
/// </summary>
public sealed record PhoneDeviceConnectResult(
    string ConnectionId,
    bool Created,
    PhoneSipCredentials? Credentials,
    bool CredentialsAlreadyIssued = false,
    string? Extension = null,
    string? DisplayName = null,
    long? Rev = null,
    IReadOnlyList<PhoneIceServer>? IceServers = null,
    bool TurnUnavailable = false,
    PhoneDeviceTls? Tls = null,
    PhoneTransportPolicy? TransportPolicy = null,
    PhoneCalllogFeature? Calllog = null,
    PhonePbxDirect? PbxDirect = null,
    string? PaAuthzRev = null);
