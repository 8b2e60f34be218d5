namespace VelreVan.Api;

/// <summary>
/// The signed-in user's own call as reported by the phone app itself.
/// </summary>
public sealed record PhoneMyCall(string Key,
    string State = "talking",
    string? Since = null,
    string? Direction = null,
    bool Recording = false,
    PhoneMySecretary? Secretary = null);
