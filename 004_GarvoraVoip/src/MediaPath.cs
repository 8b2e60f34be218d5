/*
 * Media route: direct, or through TURN over UDP, TCP or TLS.
 */
namespace Garvora.Voip;

public enum MediaPath { Direct, TurnUdp, TurnTcp, TurnTls }
