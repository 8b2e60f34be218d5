namespace VelreVan.Handoff;

/// Where an incoming number came from.
public enum CallOrigin { Tel, Sip, Protocol }

/// What the link did.
public enum TelLinkState { Handled, Ask, Other }
