namespace Garvora.Voip;

/// <summary>
/// The control-plane handlers for one relay websocket: a connection coming up,
/// a text frame, and the generation ending with its `RelaySocketEnd`.
/// </summary>
public sealed record RelaySocketEvents(
    Action OnOpen,
    Action<string> OnText,
    Action<RelaySocketEnd> OnEnd);
