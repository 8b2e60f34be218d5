using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>
/// PA data-line seam consumed by the board and reads modules.
/// </summary>
public interface IPaDataLine
{
    PaCapabilities Capabilities { get; }
    /// <summary>
    /// The outcome reaches the callback rather than being returned.
    /// </summary>
    void Request(string op, JsonObject a, Action<PaOutcome> cb);
    /// <summary>
    /// Subscribes the listener under key to the given topics.
    /// </summary>
    void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener);
    void RefreshHello();
}
