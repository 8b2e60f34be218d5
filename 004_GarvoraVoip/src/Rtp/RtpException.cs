namespace Garvora.Voip.Rtp;

/// <summary>Error with a fixed, testable code string (e.g. "version", "short").</summary>
public sealed class RtpException(string code) : ArgumentException(code)
{
    /// <summary>
    /// Same string as the message. Because this is an ArgumentException, catching ArgumentException
    /// also catches it.
    /// </summary>
    public string Code { get; } = code;
}
