namespace VelreVan.Api;

using System.Text.Json.Serialization;

/// <summary>
/// My Extension 設定と registration 状態 (<c>my.extension</c>)。
/// <c>Dnd</c> / <c>SelfPause</c> / <c>Devices</c> はキー欠落可 (<c>null</c>)。
/// </summary>
public sealed record PhoneMyExtension(
    string Extension,
    string? DisplayName = null,
    bool Enabled = true,
    bool Registered = false,
    string Kind = "local",
    string? ExternalNumber = null,
    PhoneSelfPause? SelfPause = null,
    bool? Dnd = null,
    IReadOnlyList<PhoneDevice>? Devices = null,
    PhoneDndControl? DndControl = null,
    PhoneDeviceInventory? DeviceInventory = null,
    VelreVan.Home.PresenceAllowed? PresenceAllow = null)
{
    /// <summary>端末一覧 (キー欠落時は空)。</summary>
    public IReadOnlyList<PhoneDevice> DeviceList => Devices ?? [];
}
