using System.Threading;
using System.Threading.Tasks;

namespace VelreVan.CallTranslate
{
    /// <summary>A call-translate client.</summary>
    public interface ITranslateBackend
    {
        /// <summary>
        /// Reads the lane status for one call without changing it. uiTag is passed to the host
        /// unchanged.
        /// </summary>
        Task<TranslateStatus> GetAsync(string callRef, string uiTag, CancellationToken ct);
        /// <summary>
        /// Turns the lane on or off with both language codes. The answer is the status the host
        /// reports after the change.
        /// </summary>
        Task<TranslateStatus> SetAsync(
            string callRef, bool on, string staffLang, string guestLang, string uiTag,
            CancellationToken ct = default);

        /// <summary>The staff answers an <see cref="TranslateFrame.OfferMade"/>.
        /// <paramref name="offerId"/> null answers the one on screen.</summary>
        Task<TranslateStatus> AnswerOfferAsync(string callRef, string offerId, bool accept, CancellationToken ct = default)
            => Task.FromException<TranslateStatus>(new Api.PhoneApiException(409, "offer_gone", "offer_gone", null));

        /// <summary>"Continue" on <see cref="TranslateFrame.Warned"/>. Without a
        /// backend that supports it the answer is a 409 <c>no_warn</c>.</summary>
        Task<TranslateStatus> ExtendAsync(string callRef, CancellationToken ct = default)
            => Task.FromException<TranslateStatus>(new Api.PhoneApiException(409, "no_warn", "no_warn", null));
    }
}
