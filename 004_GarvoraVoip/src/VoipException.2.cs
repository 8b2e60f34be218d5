namespace Garvora.Voip;

/// <summary>A VoIP failure the runner can name - one the inner call loop raises when a step's
/// failure must reach the host's <c>Fail args-json</c> capability (a transport-constraint
/// violation, for instance) rather than print and exit nonzero.</summary>
public sealed class VoipException(string message) : Exception(message);
