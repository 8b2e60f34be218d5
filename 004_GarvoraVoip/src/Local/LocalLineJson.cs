/*
 * Two exceptions: one carries a version number, the other an error code, each doubling as its
 * message.
 */
namespace Garvora.Voip.Local;

public sealed class LocalLineVersionException(int version) : Exception(version.ToString())
{
    public int Version { get; } = version;
}

public sealed class LocalLineFormatException(string code) : FormatException(code)
{
    public string Code { get; } = code;
}
