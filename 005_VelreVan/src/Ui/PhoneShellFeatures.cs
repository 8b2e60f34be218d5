namespace VelreVan.Ui;

/// <summary>
/// Accessor for the call feature hub of a shell.
/// </summary>
internal static class PhoneShellFeatures
{
    /// <summary>
    /// Each call asks CallFeaturesHub.For for the hub of this shell.
    /// </summary>
    public static CallFeaturesHub Features(this PhoneShell shell) => CallFeaturesHub.For(shell);
}
