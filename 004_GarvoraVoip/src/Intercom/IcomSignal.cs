using System.Text.Json.Nodes;

namespace Garvora.Voip.Intercom;

/// <summary>
/// One media-plane object for the host to apply to a WebRTC peer connection.
/// </summary>
/// <param name="MediaEpoch">Media generation the signal belongs to.</param>
/// <param name="Signal">The signalling type.</param>
/// <param name="Sdp">The answer SDP.</param>
/// <param name="Candidate">The ICE candidate, or <c>null</c> for an answer.</param>
public sealed record IcomSignal(
    int MediaEpoch,
    string? Signal,
    string? Sdp,
    JsonNode? Candidate);
