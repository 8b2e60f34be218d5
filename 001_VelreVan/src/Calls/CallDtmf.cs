/*
 * Declares the call-leg seam: a list of call views, a dial call that returns a string, hold,
 * hang-up, and blind and attended transfer reporting success as bool, plus Changed and Transfer
 * events. Also declares an audio-focus seam and the consult and merge enums.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Garvora.Core;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Peer;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.Calls;

public interface ICallLegs
{
    IReadOnlyList<PhoneCallView> Calls { get; }

    /// <summary>
    /// headers and sameLineAs default to null, and interface defaults are applied from the caller's
    /// static type.
    /// </summary>
    string Dial(string target, string name, IReadOnlyList<(string Name, string Value)> headers = null, string sameLineAs = null);

    void Hold(string id, bool on);

    void Hangup(string id);

    bool TransferBlind(string id, string target);

    bool TransferAttended(string id, string consultId);

    event Action Changed;

    event Action<string, int> Transfer;
}

public interface ICallAudioFocus
{
    bool CallAudioBusy { get; }

    event Action<string> CallAudioClaimed;
}

public enum ConsultPurpose
{
    Transfer,

    Park,

    AddParticipant,
}

public enum MergeLegState
{
    Waiting,

    Referred,

    Joined,

    Failed,
}

public enum MergePhase
{
    Joining,

    Referring,

    Done,

    Failed,
}
