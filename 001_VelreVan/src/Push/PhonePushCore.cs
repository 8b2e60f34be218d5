/*
 * Enums for push handling: routing results, call push types, cold push handling, PBX event kinds
 * and their actions, push sync results and wake invite actions.
 */
namespace VelreVan.Push;

public enum PushRouteKind { Found, None, Foreign }

public enum CallPushType { Incoming, Cancel }

public enum ColdPushKind { Ignore, DropCallToast }

public enum PbxEventAction { None, RefreshLog, OpenCalls, OpenVoicemail, AaAbsent }

public enum PbxEventKind { CallMissed, CallsChanged, Voicemail, AaAbsent }

public enum PhonePushSyncResult { Registered, Unchanged, Removed, NoChannel, Idle, Rejected, Failed }

public enum WakeInviteAction { Show, Answer, RejectBusy, RejectDecline, RejectDeclineAll }
