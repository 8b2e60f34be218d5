using System;
using System.Collections.Generic;

namespace VelreVan.Calls;

/// <summary>
/// The named per-leg call operations. Exact SIP method semantics stay behind the
/// implementor's boundary.
/// </summary>
public interface ICallLegs
{
    /// <summary>Every live leg the kernel knows.</summary>
    IReadOnlyList<PhoneCallView> Calls { get; }

    /// <summary>New leg; returns null when the session cannot start.</summary>
    string? Dial(string target, string? name, IReadOnlyList<(string Name, string Value)>? headers = null, string? sameLineAs = null);

    /// <summary>
    /// Leg ids are the strings Dial returns.
    /// </summary>
    void Hold(string id, bool on);
    void Hangup(string id);

    /// <summary>
    /// The bool reports whether the transfer was accepted.
    /// </summary>
    bool TransferBlind(string id, string target);

    /// <summary>
    /// consultId is the leg that was already dialled for consultation.
    /// </summary>
    bool TransferAttended(string id, string consultId);

    event Action? Changed;

    /// <summary>
    /// Arguments are an optional leg id and an integer status.
    /// </summary>
    event Action<string?, int>? Transfer;
}
