/*
 * A push provider, named by Provider, that asynchronously yields a token or null.
 */
namespace VelreVan.Push;

public interface IPhonePushChannel
{
    string Provider { get; }
    Task<string?> TokenAsync(CancellationToken ct = default);
}
