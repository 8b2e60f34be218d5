namespace VelreVan.Handoff;

/// Where an incoming number came from.
public enum CallOrigin { Tel, Sip, Protocol }
