namespace VelreVan.Platform;

/// <summary>Whether the program starts with Windows, whether the user may change that here, and whether it runs from a package (StartupTask) rather than the Run key.</summary>
public sealed record AutostartState(bool Enabled, bool CanChange, bool Packaged);
