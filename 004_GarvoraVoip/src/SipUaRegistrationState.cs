/*
 * Registration state of a SIP user agent, from none through unregistered.
 */
namespace Garvora.Voip;

public enum SipUaRegistrationState { None, Registering, Registered, Failed, Unregistered }
