namespace Garvora.Voip;

/// <summary>Thrown for a TEL 1.1 protocol or state violation: a command sent
/// out of state, or a pre-join rejection carrying the server's error code. The
/// message is the exact "Kind: message" string the renderer formats out of the envelope.</summary>
public sealed class VoipException : Exception
{
	/// <summary>Create with the exact Kind: message string.</summary>
	public VoipException(string message) : base(message) { }
}
