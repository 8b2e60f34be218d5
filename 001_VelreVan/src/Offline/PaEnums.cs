/*
 * Declares three enums used offline: operation phases, scopes, and grant sources.
 */
namespace VelreVan.Offline;

public enum PaOpPhase { Sending, Pending, Applied, Conflict, Unknown, Failed }

public enum PaScope { Privileged, Data, Phone }

public enum PaGrantSource { PaLease, LegacyStatus, None, LoggedOut }
