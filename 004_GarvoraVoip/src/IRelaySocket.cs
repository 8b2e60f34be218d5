/*
 * Relay socket that sends text, pings and closes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Rtc;

namespace Garvora.Voip;

public interface IRelaySocket
{
    void Send(string text);
    void Ping();
    void Close();
}
