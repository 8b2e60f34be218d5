/*
 * Posts JSON text outward and raises Message for each incoming string.
 */
namespace Garvora.Voip.Rtc;

public interface IRtcHost
{
    void Post(string json);
    event Action<string>? Message;
}
