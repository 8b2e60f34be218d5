/*
 * PA enums for direction, phone session state and transport, plus a sink receiving downloaded
 * bytes by offset and a loop offering clocks, posting and delayed actions.
 */
namespace Garvora.Voip;

public enum PaDir { C2S, S2C }

public enum PaPhoneSessionState { Idle, Ticket, Connecting, Open, Waiting, Stopped }

public enum PaTransport { Sip, Wss }

public interface IPaDownloadSink
{
    void Write(long offset, ReadOnlySpan<byte> data);
    void Complete(bool ok, string error);
}

public interface IPaLoop
{
    long NowMs();
    long WallMs();
    void Post(Action a);
    IDisposable Later(long delayMs, Action a);
}
