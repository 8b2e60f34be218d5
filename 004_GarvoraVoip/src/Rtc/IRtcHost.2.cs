/*
 * Host contract: JSON goes out through Post, and strings arrive on Message.
 */
namespace Garvora.Voip.Rtc;

public interface IRtcHost
{
    void Post(string json);
    event Action<string>? Message;
}
