using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>An OPERATION line for the PBC service: capabilities come from the
/// Hello projection; operations and observation are PBX RPCs only. The completion callback takes
/// a <see cref="PaOutcome"/> — `{id}` for acceptance, `{value}` for queries.</summary>
public interface IPaOpsLine
{
    /// <summary>
    /// This is read through to the adapter on each access, so callers see the live Hello projection
    /// rather than a snapshot.
    /// </summary>
    PaCapabilities Capabilities { get; }

    /// <param name="onId">First-Transmit witness under the adapter lock:
    /// before attempt enablement and the accept claim, again at the bytes-to-this-OS-handle
    /// boundary — never after the peer answered.</param>
    void Request(string op, JsonObject args, Action<PaOutcome> cb,
        string? baseRev = null, string? adminRev = null, Action<string>? onId = null);

    /// <summary>
    /// This looks up an earlier command by its id so that a restart can learn its terminal fate.
    /// </summary>
    void OpGet(string originalId, Action<PaOutcome> cb);

    void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener);

    /// <summary>One-shot Hello + PolicyGet refresh after a restart or recheck:
    /// verbs requiring signed policy stay fail-closed until PolicyGet answers.</summary>
    void RefreshHello() { }
}

/// <summary>The cloud-license adapter — still forbidden of primitives: a license
/// PBC rejects every operation line with <c>unsupported_op</c>, so no
/// hostname branch is needed.</summary>
public sealed class PaRpcOpsLine(PaRpc rpc) : IPaOpsLine
{
    public PaRpc Rpc { get; } = rpc;

    public PaCapabilities Capabilities => Rpc.Capabilities;

    public void Request(string op, JsonObject a, Action<PaOutcome> cb,
        string? baseRev = null, string? adminRev = null, Action<string>? onId = null) =>
        Rpc.Request(op, a, cb, baseRev, adminRev, onId);

    public void OpGet(string originalId, Action<PaOutcome> cb) => Rpc.OpGet(originalId, cb);

    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener) =>
        Rpc.Watch(key, topics, listener);

    /// <summary>
    /// The order matters: the policy recheck runs before Hello, so verbs that need policy see the
    /// new verdict first.
    /// </summary>
    public void RefreshHello()
    {
        // a restart re-reads its deletions and verdict BEFORE the first new key;
        // a RESOLVED verdict since the failed fetch re-applies at once
        Rpc.RecheckPolicy();
        Rpc.RefreshHello();
    }
}
