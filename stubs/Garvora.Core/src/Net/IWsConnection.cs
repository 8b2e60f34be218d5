// Stand-in for the maker's Garvora.Core library (not in the tree): a text WebSocket connection.
namespace Garvora.Core.Net;

/// <summary>An open text WebSocket (VelreVan's ClientWebSocketCoachTransport implements it over a ClientWebSocket). <see cref="ReceiveTextAsync"/> yields null once the peer has closed.</summary>
public interface IWsConnection : IAsyncDisposable
{
    /// <summary>The close status the peer sent, once closed.</summary>
    int? CloseCode { get; }

    Task SendTextAsync(string text, CancellationToken ct);

    Task<string?> ReceiveTextAsync(CancellationToken ct);
}
