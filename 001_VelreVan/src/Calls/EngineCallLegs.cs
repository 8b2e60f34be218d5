/*
 * Adapts a PhoneEngine to ICallLegs: the constructor re-raises the engine's Changed and
 * TransferProgress events as its own, and every other member forwards straight to the engine. Dial
 * alone adds logic, looking up where an existing leg sits before placing the call.
 */
namespace VelreVan.Calls;

/// <summary>ICallLegs над PhoneEngine: Dial на линию плеча, которого уже нет, возвращает null и не бросает.</summary>
public sealed class EngineCallLegs : ICallLegs
{
    private readonly PhoneEngine _engine;

    public EngineCallLegs(PhoneEngine engine)
    {
        _engine = engine;
        engine.Changed += () => Changed?.Invoke();
        engine.TransferProgress += (id, code) => Transfer?.Invoke(id, code);
    }

    public IReadOnlyList<PhoneCallView> Calls => _engine.Calls;
    public string? Dial(string target, string name, IReadOnlyList<(string Name, string Value)>? headers = null,
        string? sameLineAs = null)
    {
        var cid = sameLineAs is null ? null : _engine.PlaceOf(sameLineAs);
        // When sameLineAs names a leg whose place PlaceOf cannot find, Dial returns null without
        // calling the engine; otherwise cid is passed through, and it is null when no leg was
        // named.
        return sameLineAs is not null && cid is null ? null : _engine.Dial(target, name, null, headers, cid);
    }
    public void Hold(string id, bool on) => _engine.Hold(id, on);
    public void Hangup(string id) => _engine.Hangup(id);
    public bool TransferBlind(string id, string target) => _engine.TransferBlind(id, target);
    public bool TransferAttended(string id, string consultId) => _engine.TransferAttended(id, consultId);
    public event Action? Changed;
    public event Action<string, int>? Transfer;
}
