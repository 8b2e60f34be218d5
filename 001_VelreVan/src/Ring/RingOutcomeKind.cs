namespace VelreVan.Ring;

/// The kind of the office path that ended an incoming call in the cloud.
public enum RingOutcomeKind { Colleague, CallerGone, Ai, Voicemail }
