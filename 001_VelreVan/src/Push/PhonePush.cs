namespace VelreVan.Push;

/// <summary>What a PBX event does when the app is opened from it.</summary>
public enum PbxEventAction { None, RefreshLog, OpenCalls, OpenVoicemail, AaAbsent }

/// <summary>What a cold push means and what a UI may surface.</summary>
public enum ColdPushKind { Ignore, DropCallToast }

/// <summary>The kind of a call push.</summary>
public enum CallPushType { Incoming, Cancel }

/// <summary>The kind of a PBX event push.</summary>
public enum PbxEventKind { CallMissed, CallsChanged, Voicemail, AaAbsent }
