/*
 * States a call can be in, from calling or incoming to ended.
 */
namespace Garvora.Voip;

public enum VoipCallState { Calling, Incoming, Ringing, EarlyMedia, Connected, HeldLocal, HeldRemote, Ended }
