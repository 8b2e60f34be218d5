namespace VelreVan.Push;

/// <summary>The push field <c>da</c>: the call is to be declined on every device of the line.</summary>
public static class DeclineAllSignal
{
    public static bool FromPush(string? value) =>
        value?.Trim().ToLowerInvariant() is "1" or "true" or "yes";
}
