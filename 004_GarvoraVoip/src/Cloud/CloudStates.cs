/*
 * Enums for the phases and states of cloud calls and lines, and the path badge.
 */
namespace Garvora.Voip.Cloud;

public enum CloudCallPhase { Ringing, Answering, Connecting, Active, Ended }

public enum CloudLineState { Online, PushOnly, Offline }

public enum CloudLineStatus { Off, Connecting, Online, Offline, Denied, Replaced }

public enum CloudPathBadge { Hidden, Direct, Cloud }
