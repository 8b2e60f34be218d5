namespace VelreVan.Ring;

/// Which grid reading the office chose for the row.
public enum GridKind { Grid, Flat, Queue, None }

/// <summary>
/// Blocked marks a cell that could not ring, with the cause given by GridReason.
/// </summary>
public enum GridCell { Empty, Past, Now, Soon, Blocked, Answered }

/// <summary>
/// Offtime is a member that was outside its working hours.
/// </summary>
public enum GridReason { Busy, Dnd, Paused, Offline, Offtime, Other }

/// One row's status as the grid's own vocabulary.
public enum GridRowStatus { Ringing, Soon, Skipped, Done, Answered, Free }
