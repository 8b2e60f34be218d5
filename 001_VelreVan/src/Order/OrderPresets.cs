namespace VelreVan.Order;

/// <summary>The preset ids the phone offers a caller, in the order it lists them.</summary>
public static class OrderPresets
{
    /// <summary>The preset a new attempt starts on.</summary>
    public const string Default = "micro";

    /// <summary>The presets a caller may pick.</summary>
    public static readonly IReadOnlyList<string> SelfServe = ["micro", "standard"];
}
