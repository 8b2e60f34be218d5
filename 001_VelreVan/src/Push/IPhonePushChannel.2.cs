namespace VelreVan.Push;

/// A platform push registration channel.
public interface IPhonePushChannel
{
    /// The platform's name for its channel.
    string Provider { get; }

    /// The current device token for this channel. Null means the platform has no
    /// token right now.
    Task<string> TokenAsync(CancellationToken ct = default);
}
