/*
 * Defines an immutable record that holds one user-configured SIP line. It covers identity,
 * registrar and transport, media, voicemail and MWI, call pickup, BLF, TLS pinning and display
 * settings. Id, Domain and Username are required, so they must be set when the record is created.
 * Every other property starts from its initializer default. Title builds the list label from
 * Label, or from Username and Domain when Label is empty.
 */
namespace Garvora.Voip.Local;

/// <summary>
/// User-defined SIP line. ローカル回線の Id は "local:" プレフィックスを持つ。
/// SecretRef はシークレットへの参照キーで、秘密そのものは保持しない。
/// </summary>
public sealed record LocalLine
{
    public const int SchemaVersion = 1;

    /// <summary>id が "local:" プレフィックスを持つかどうか。</summary>
    public static bool IsLocalId(string id) => id is not null && id.StartsWith("local:", StringComparison.Ordinal);

    /// <summary>回線 ID。</summary>
    public required string Id { get; init; }
    /// <summary>表示ラベル（空なら user@domain 表示）。</summary>
    public string Label { get; init; } = "";
    /// <summary>オン/オフの有効フラグ。</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>SIP ドメイン。</summary>
    public required string Domain { get; init; }
    public string Registrar { get; init; } = "";
    public int Port { get; init; }
    public string Transport { get; init; } = "tcp";
    public required string Username { get; init; }
    public string AuthUserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>シークレット格納先のキー名。</summary>
    public string SecretRef { get; init; }
    public LocalOutboundProxy OutboundProxy { get; init; }
    public bool RegisterEnabled { get; init; } = true;
    public int ExpiresSec { get; init; } = 600;
    public string KeepAliveMode { get; init; } = "auto";
    public int KeepAliveSec { get; init; }
    public string StunServer { get; init; } = "";
    /// <summary>
    /// The default codec list is PCMU then PCMA. Because it is an init-only read-only list, a
    /// different set is supplied by replacing the whole list.
    /// </summary>
    public IReadOnlyList<string> Codecs { get; init; } = ["PCMU", "PCMA"];
    public int PtimeMs { get; init; } = 20;
    public string Srtp { get; init; } = "off";
    public string DtmfMode { get; init; } = "rfc4733";
    public string VoicemailNumber { get; init; } = "";
    public bool MwiEnabled { get; init; }
    public string MwiUri { get; init; } = "";
    public string EchoTestNumber { get; init; } = "";
    public string PickupMode { get; init; } = "off";
    public string PickupPrefix { get; init; } = "";
    public string PickupGroupCode { get; init; } = "";
    public string BlfEvents { get; init; } = "dialog";
    public int BlfMaxTargets { get; init; } = 60;
    /// <summary>
    /// TlsPinSha256, TlsPinConfirmedAt, SecretRef and OutboundProxy have no initializer, so they
    /// stay null unless set. This differs from the string fields that default to empty.
    /// </summary>
    public string TlsPinSha256 { get; init; }
    public string TlsPinConfirmedAt { get; init; }
    public string UserAgentOverride { get; init; } = "";
    public string Background { get; init; } = "always";
    public string PresetId { get; init; } = "";
    public int SortOrder { get; init; }

    /// <summary>一覧の表示名: ラベルが空なら `user@domain`。</summary>
    public string Title => Label.Length > 0 ? Label : Username + "@" + Domain;

    /// <summary>
    /// Replaces the record-generated ToString, so the output shows only Id and Transport instead of
    /// every property value.
    /// </summary>
    public override string ToString() => $"LocalLine({Id}, {Transport})";
}
