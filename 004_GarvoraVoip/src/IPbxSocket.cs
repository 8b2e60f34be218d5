/*
 * Text and binary socket to a PBX, opened by a factory from an endpoint, path, subprotocol and
 * event callbacks.
 */
namespace Garvora.Voip;

public interface IPbxSocket
{
    void SendText(string text);
    void SendBinary(byte[] frame);
    void Close(int code = 1000, string? reason = null);
}

public interface IPbxSocketFactory
{
    IPbxSocket Open(PbxWssEndpoint ep, string path, string subprotocol, PbxSocketEvents events);
}
