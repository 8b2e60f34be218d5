using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.Coach;

/// <summary>
/// Live capture facts for one call: state, the source that reported it, and catch-up.
/// </summary>
public sealed record LiveCaptureView(
    PhoneLiveAssistCapture State,
    PhoneLiveAssistCaptureBy? By = null,
    PhoneLiveAssistCatchup Catchup = PhoneLiveAssistCatchup.None);
