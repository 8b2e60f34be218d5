namespace VelreVan.Api;

using VelreVan.Coach;

/// <summary>One time-coded chunk of a call transcript.</summary>
/// <param name="Speaker">The speaker of this chunk.</param>
/// <param name="Start">The start offset of this chunk.</param>
/// <param name="End">The end offset of this chunk.</param>
/// <param name="Text">The transcribed words for this chunk.</param>
public sealed record PhoneTextSegment(string Speaker, double Start, double End, string Text);

/// <summary>The cached text of one recording, with its time-coded segments.</summary>
/// <param name="TextId">The text's id.</param>
/// <param name="RecId">The recording this belongs to.</param>
/// <param name="Kind">The text's kind.</param>
/// <param name="Title">The recording title.</param>
/// <param name="Lang">The language</param>
/// <param name="Body">The full flat text</param>
/// <param name="Segments">The time-coded chunks.</param>
public sealed record PhoneCallText(string TextId, string? RecId, string? Kind = null, string? Title = null, string? Lang = null, string? Body = null, IReadOnlyList<PhoneTextSegment>? Segments = null)
{
    /// <summary>The non-null segments.</summary>
    public IReadOnlyList<PhoneTextSegment> SegmentList => Segments ?? Array.Empty<PhoneTextSegment>();
}

/// <summary>The phone's call-processing STT settings</summary>
/// <param name="Engine">Engine.</param>
/// <param name="Lang">Lang.</param>
public sealed record PhoneSttSettings(string? Engine, string? Lang);

/// <summary>One coach in the coach pickers.</summary>
/// <param name="Id">Id.</param>
/// <param name="Name">Name.</param>
/// <param name="Main">Main.</param>
public sealed record CoachBase(string? Id, string? Name, bool Main);

/// <summary>Coach search results.</summary>
/// <param name="Cards">Cards.</param>
/// <param name="PackReady">Pack ready.</param>
public sealed record CoachSearch(IReadOnlyList<CoachCard>? Cards, bool PackReady);
