/*
 * Adapts PhoneEngine to ICallLegs by forwarding every call straight to the engine. The constructor
 * re-raises the engine's Changed and TransferProgress events as this object's Changed and
 * Transfer, so subscribers never attach to the engine itself.
 */
using System;
using System.Collections.Generic;

namespace VelreVan.Calls;

/// <summary>The engine as the call-control surface: forwarding only.</summary>
public sealed class EngineCallLegs : ICallLegs
{
    private readonly PhoneEngine _engine;

    public EngineCallLegs(PhoneEngine engine)
    {
        _engine = engine;
        engine.Changed += () => Changed?.Invoke();
        engine.TransferProgress += (id, code) => Transfer?.Invoke(id, code);
    }

    public event Action? Changed;
    public event Action<string, int>? Transfer;

    public IReadOnlyList<PhoneCallView> Calls => _engine.Calls;
    public string Dial(string target, string name, IReadOnlyList<(string Name, string Value)>? headers = null,
        string? sameLineAs = null)
    {
        // PlaceOf resolves the given call id to its line so the new call goes out on that same
        // line; without sameLineAs, place stays null.
        var place = sameLineAs == null ? null : _engine.PlaceOf(sameLineAs);
        // A line asked for but no longer known: nothing is dialled.
        return sameLineAs == null || place != null ? _engine.Dial(target, name, null, headers, place) : null!;
    }

    public void Hold(string id, bool on) => _engine.Hold(id, on);
    public void Hangup(string id) => _engine.Hangup(id);
    public bool TransferBlind(string id, string target) => _engine.TransferBlind(id, target);
    public bool TransferAttended(string id, string consultId) => _engine.TransferAttended(id, consultId);
}
