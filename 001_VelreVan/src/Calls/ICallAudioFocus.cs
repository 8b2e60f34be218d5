using System;

namespace VelreVan.Calls;

/// <summary>One playback endpoint, one owner.</summary>
public interface ICallAudioFocus
{
    /// <summary>
    /// True while call audio owns the playback endpoint.
    /// </summary>
    bool CallAudioBusy { get; }
    event Action<string>? CallAudioClaimed;
}
