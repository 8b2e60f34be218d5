namespace VelreVan.Coach;

/// <summary>
/// Keeps only the frames of the call taken at this operator's extension.
/// The call is picked up from the matching <c>call.start</c> and released on its <c>call.end</c>.
/// </summary>
public sealed class CoachFilter
{
    private readonly string _myExtension;

    public CoachFilter(string myExtension) => _myExtension = myExtension;

    /// <summary>The call this client is following; null between calls.</summary>
    public string? CallId { get; private set; }

    /// <summary>False for a frame of another call; updates state on start/end.</summary>
    public bool Accept(CoachFrame frame)
    {
        switch (frame)
        {
            case CoachFrame.CallStart c:
                // A missing operator extension never matches, so an unattributed call.start is
                // never picked up; a matching start replaces any call already followed.
                if (c.OperatorExt is null || c.OperatorExt != _myExtension) return false;
                CallId = c.CallId;
                return true;
            case CoachFrame.CallEnd e:
                // An end for another call is dropped and leaves the followed call in place.
                if (e.CallId != CallId) return false;
                CallId = null;
                return true;
            default:
                // Between calls every line and hint frame is rejected, even one with a null
                // CallId.
                return CallId is not null && frame.CallId == CallId;
        }
    }
}
