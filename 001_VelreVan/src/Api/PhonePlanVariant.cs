namespace VelreVan.Api {

    /// <summary>One variant a plan may offer.</summary>
    public sealed record PhonePlanVariant(string Id, string Name, bool Enabled);
}
