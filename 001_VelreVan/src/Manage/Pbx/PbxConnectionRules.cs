using System.Text.Json;

namespace VelreVan.Manage.Pbx;

/// <summary>Weblink <c>connection_rules</c>: how external colleague calls reach a line.
/// <see cref="MaxDevices"/> is capped by <see cref="MaxDevicesCeiling"/>; <see cref="ConfirmExternal"/> is an opaque pass-through.
/// <see cref="Same"/> compares the four booleans and <see cref="MaxDevices"/>, ignoring <see cref="ConfirmExternal"/>.</summary>
public sealed record PbxConnectionRules(
    bool SelfDevices, int MaxDevices, bool PickLine, bool OwnSchedule, bool Press1, JsonElement? ConfirmExternal)
{
    /// <summary>
    /// Upper bound for MaxDevices; nothing in this record clamps to it.
    /// </summary>
    public const int MaxDevicesCeiling = 10;

    /// <summary>
    /// Unlike the record's own equality, this leaves ConfirmExternal out; o must not be null.
    /// </summary>
    public bool Same(PbxConnectionRules o)
        => SelfDevices == o.SelfDevices && MaxDevices == o.MaxDevices && PickLine == o.PickLine
           && OwnSchedule == o.OwnSchedule && Press1 == o.Press1;
}
