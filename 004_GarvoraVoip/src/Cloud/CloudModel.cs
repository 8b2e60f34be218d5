/*
 * Enums for a cloud call's phase, a line's reachability and connection status, and a path badge,
 * plus socket interfaces that a factory opens with event callbacks.
 */
namespace Garvora.Voip.Cloud;

public enum CloudCallPhase { Ringing, Answering, Connecting, Active, Ended }

public enum CloudLineState { Online, PushOnly, Offline }

public enum CloudLineStatus { Off, Connecting, Online, Offline, Denied, Replaced }

public enum CloudPathBadge { Hidden, Direct, Cloud }

public interface ICloudSocket
{
    void Send(string text);
    void Close(int code, string reason);
}

public interface ICloudSocketFactory
{
    ICloudSocket Open(Uri url, CloudSocketEvents events);
}
