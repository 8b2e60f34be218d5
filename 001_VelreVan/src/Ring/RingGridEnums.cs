/*
 * Enums for the ring grid: view kinds, row statuses, cell states, skip reasons, and how a ring
 * ended.
 */
namespace VelreVan.Ring;

public enum GridKind { Grid, Flat, Queue, None }

public enum GridRowStatus { Ringing, Soon, Skipped, Done, Answered, Free }

public enum GridCell { Empty, Past, Now, Soon, Blocked, Answered }

public enum GridReason { Busy, Dnd, Paused, Offline, Offtime, OtherCall, Other }

public enum RingOutcomeKind { Colleague, CallerGone, Ai, Voicemail }
