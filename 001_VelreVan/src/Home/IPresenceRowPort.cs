namespace VelreVan.Home;

/// What the presence row needs from the rest of the phone.
public interface IPresenceRowPort
{
    /// <summary>
    /// The result reports how the send ended, including Offline.
    /// </summary>
    Task<PresenceSendResult> SendAsync(PresenceRequest request);
    /// <summary>
    /// Enqueue and Dequeue keep the offline queue in step with a request that cannot be sent yet.
    /// </summary>
    void Enqueue(PresenceRequest request);
    void Dequeue(PresenceRequest request);
    Task CheckAsync(PresenceRequest request);
    Task RefreshAsync();
    /// <summary>
    /// Auto-answer is written locally and not sent through SendAsync.
    /// </summary>
    void WriteAutoAnswer(bool armed);
}
