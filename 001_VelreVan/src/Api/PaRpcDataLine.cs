/*
 * Adapts a PaRpc instance to IPaDataLine by forwarding requests, topic watches, hello refreshes
 * and capability reads straight to it, keeping no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>Рабочий PA-канал телефона: обёртка над <see cref="PaRpc"/> с тем же мультиплексом.</summary>
public sealed class PaRpcDataLine(PaRpc rpc) : IPaDataLine
{
    public PaRpc Rpc { get; } = rpc;
    /// <summary>
    /// Read through on each access, so it reflects the wrapped Rpc's current capabilities and not a
    /// value captured at construction.
    /// </summary>
    public PaCapabilities Capabilities => Rpc.Capabilities;

    public void Request(string op, JsonObject a, Action<PaOutcome> cb) =>
        Rpc.Request(op, a, cb);

    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener) =>
        Rpc.Watch(key, topics, listener);

    public void RefreshHello() => Rpc.RefreshHello();
}
