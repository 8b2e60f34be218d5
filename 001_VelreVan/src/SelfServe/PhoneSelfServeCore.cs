/*
 * Enums for self-serve: capabilities, place management kinds, command states, operator actions and
 * monitor modes.
 */
namespace VelreVan.SelfServe;

public enum PhoneSsCapability { Read, Write, Order, Invite, Board, Monitor, Coach, Self }
public enum PlaceManageKind { Setup, Manage, Off, Unknown }
public enum PhoneSsCommandState { Sending, Accepted, Applied, Failed }
public enum PhoneSsOperatorAction { Ready, Pause, Dnd }
public enum PhoneSsMonitorMode { Listen, Whisper, Barge }
