namespace VelreVan.Calls;

/// <summary>Where the PA audio player is in its lifecycle.</summary>
public enum PaPlaybackState
{
    /// <summary>
    /// The numeric values are explicit, so reordering members does not change what a stored or sent
    /// state means.
    /// </summary>
    Idle = 0,
    Opening = 1,
    Playing = 2,
    Paused = 3,
    Interrupted = 4,
    Ended = 5,
    Closed = 6,
}

/// <summary>The platform's audio output the PA player drives.</summary>
public interface IPaMediaOutput
{
    /// <summary>
    /// The mime string tells the platform how to decode the stream it is handed.
    /// </summary>
    void Play(Stream source, string mime);
    void Pause();
    void Resume();
    void Stop();
}
