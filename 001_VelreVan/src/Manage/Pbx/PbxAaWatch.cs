namespace VelreVan.Manage.Pbx;

/// <summary>The Auto-Answer escape watch (weblink <c>availability.aa_watch.*</c>): whether it is enabled, whether the
/// line is dedicated, whether the feature is supported, and the current <see cref="Rev"/>.</summary>
public sealed record PbxAaWatch(bool Enabled, bool Dedicated, bool FeatureSupported, long? Rev)
{
    /// <summary>The escape window (weblink <c>aa_watch.window_sec</c>).</summary>
    public int WindowSec { get; init; } = 5;
}
