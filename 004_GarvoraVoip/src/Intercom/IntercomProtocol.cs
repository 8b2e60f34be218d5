namespace Garvora.Voip.Intercom;

/// <summary>Which seat of a pairing this device holds.</summary>
public enum IcomRole { Staff, Point }

/// <summary>Lifecycle of one configured pairing.</summary>
public enum IcomLinkStatus { Off, Connecting, Joined, Offline, Refused, Ended }
