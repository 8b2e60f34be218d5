namespace VelreVan.Check;

/// The result of one check step.
public enum CheckStatus { Ok, Warn, Fail, Skipped }
