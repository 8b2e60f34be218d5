/*
 * Selects how DTMF tones travel: RTP events, SIP INFO, or inband audio.
 */
using System.Threading.Channels;

namespace Garvora.Voip;

public enum DtmfMode { Rfc4733, SipInfo, Inband }
