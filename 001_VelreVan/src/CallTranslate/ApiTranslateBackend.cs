/*
 * Adapts the translate backend interface onto PhoneApi calls, pinning every request to the owner
 * and location given at construction and passing the call reference, flags, languages and
 * cancellation token through unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.CallTranslate
{
    /// <summary>One team's translate endpoints, addressed by owner and
    /// location.</summary>
    public sealed class ApiTranslateBackend(PhoneApi api, string ownerId, string locationId)
        : ITranslateBackend
    {
        public Task<TranslateStatus> GetAsync(string callRef, string uiTag, CancellationToken ct) =>
            api.MyTranslateAsync(ownerId, locationId, callRef, uiTag, ct);

        /// <summary>
        /// One route serves both turning the lane on and off; the on flag picks the direction, and
        /// both languages are sent either way.
        /// </summary>
        public Task<TranslateStatus> SetAsync(
            string callRef, bool on, string staffLang, string guestLang,
            string uiTag, CancellationToken ct) =>
            api.SetMyTranslateAsync(ownerId, locationId, callRef, on, staffLang, guestLang, uiTag, ct);

        /// <summary>
        /// Shares its route with ExtendAsync below, which sends a null offer id with accept true.
        /// </summary>
        public Task<TranslateStatus> AnswerOfferAsync(
            string callRef, string offerId, bool accept, CancellationToken ct) =>
            api.AnswerMyTranslateAsync(ownerId, locationId, callRef, offerId, accept, ct);

        // No dedicated route: extending is an accepted answer with no offer id.
        public Task<TranslateStatus> ExtendAsync(string callRef, CancellationToken ct) =>
            api.AnswerMyTranslateAsync(ownerId, locationId, callRef, null, true, ct);
    }
}
