namespace VelreVan.Api;

/// <summary>One of the caller's recent calls on the caller card (<c>recentCalls</c>).</summary>
public sealed record PhoneCallerRecentCall(string? Id, long? AtMs, string? Direction, string? Status, int? DurationSec,
    string? Who);
