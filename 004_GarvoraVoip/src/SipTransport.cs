/*
 * Kinds of SIP transport error, and the SIP transport protocols TCP, TLS and UDP.
 */
namespace Garvora.Voip;

public enum SipTransportErrorKind { Generic, TlsPinMismatch, Tls, Timeout, Relay }

public enum SipTransportKind { Tcp, Tls, Udp }
