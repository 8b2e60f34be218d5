namespace VelreVan.Diag;

/// The outcome of one row of the call help.
public enum HelpRowResult { Works, NeedsFix, CouldNotVerify, NotDone }

/// The overall state of the call help.
public enum HelpState { NeedsFix, Warn, Works, NotChecked }

/// Where a quality reading came from.
public enum QualitySource { Call, Check }
