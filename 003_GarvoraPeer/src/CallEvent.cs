/*
 * Defines a closed set of call event kinds, each a nested sealed record that forwards its own At
 * to the base, so every event carries one timestamp.
 */
using System.Collections.Generic;

namespace Garvora.Peer;

public abstract record CallEvent(long At)
{
    public sealed record Dial(long At, string CallId, string To) : CallEvent(At);
    /// <summary>
    /// Msg is a Dictionary, so record equality compares it by reference, not by contents.
    /// </summary>
    public sealed record Recv(long At, string From, bool Known, Dictionary<string, object?> Msg)
        : CallEvent(At);
    public sealed record User(long At, string Action, string CallId) : CallEvent(At);
    public sealed record MediaEv(long At, string Media, string CallId, int Gen) : CallEvent(At);
    public sealed record Tick(long At) : CallEvent(At);
}
