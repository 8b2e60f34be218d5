using System.Threading;
using System.Threading.Tasks;

namespace VelreVan.CallTranslate;

/// <summary>
/// The translate transport: reads and sets a call's translation status.
/// </summary>
public interface ITranslateBackend
{
    Task<TranslateStatus?> GetAsync(string callRef, string uiTag, CancellationToken ct);
    /// <summary>
    /// Both calls may return null instead of a status.
    /// </summary>
    Task<TranslateStatus?> SetAsync(string callRef, bool on, string staffLang, string guestLang, string uiTag, CancellationToken ct);
}
