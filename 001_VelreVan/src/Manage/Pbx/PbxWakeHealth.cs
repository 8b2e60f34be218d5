namespace VelreVan.Manage.Pbx
{
    /// <summary>Wake-proof facts reported for a device.</summary>
    public sealed record PbxWakeProof(
        string State,
        string By, string LastOkAt, int Misses,
        string Reason,
        string Mode);

    /// <summary>Render-ready facts for a wake-proof column: label, fix and icon.</summary>
    public sealed record PbxWakeView(string State, PbxDeviceLine Label, System.Collections.Generic.IReadOnlyList<string> Hints, string Fix, string Icon);

    /// <summary>
    /// Device reference by operator and connection; Legacy, App and Enabled are independent flags.
    /// </summary>
    public sealed record PbxDeviceRef(
        string OperatorId,
        string ConnectionId,
        bool Legacy, bool App, bool Enabled,
        string Platform,
        string Label);

    /// <summary>Push channel diagnostics row for a connection.</summary>
    public sealed record PbxPushChannel(
        string ConnectionId,
        string State,
        bool? Mic,
        bool? Notifications,
        bool? BgRestricted,
        PbxWakeProof WakeProof = null);

    /// <summary>
    /// One line of display text with its severity level, used as the label of a PbxWakeView.
    /// </summary>
    public sealed record PbxDeviceLine(string Text, PbxLevel Level);

    /// <summary>
    /// Registration event; At is kept as text, not a parsed time.
    /// </summary>
    public sealed record PbxDeviceRegEvent(string At, string Kind, string Reason);
}
