/*
 * Describes a messenger by mode, platforms, app and web strings, and a target pairing one with
 * digits and URIs.
 */
namespace VelreVan.Contacts;

public sealed record Messenger(
    string Id, string Name, bool Default,
    MessengerMode Mode, IReadOnlyList<string> Platforms,
    string App, string Web,
    bool MobileWebFirst = false,
    string? NationalFor = null,
    string? AndroidPackage = null);

public sealed record MessengerTarget(Messenger Messenger, string Digits, string AppUri, string WebUri);
