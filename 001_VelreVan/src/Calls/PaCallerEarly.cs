using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>
/// Merges an early caller name from the PA into the cloud's caller card: a book name
/// fills the book, any other source fills the counterparty, and only where the cloud
/// has no name of its own.
/// </summary>
public static class PaCallerEarly
{
    public const string SrcBook = "book";

    /// <summary>
    /// The cloud card as is when the PA card is missing, expired or nameless, or when the
    /// cloud already has the name; otherwise the cloud card with the PA name filled in.
    /// </summary>
    public static PhoneCallerCard Merge(PhoneCallerCard cloud, PaCallerCard? pbx, long nowMs)
    {
        // The card counts as expired once nowMs reaches ValidUntilMs, so the boundary itself is
        // expired.
        if (pbx is null || nowMs >= pbx.ValidUntilMs || string.IsNullOrWhiteSpace(pbx.Name)) return cloud;
        if (pbx.Src == SrcBook)
        {
            if (!string.IsNullOrWhiteSpace(cloud?.Book?.Name)) return cloud;
            // The cloud card may be null at runtime, so an empty card is the base. The cloud's
            // book description is kept.
            return (cloud ?? Empty()) with { Book = new PhoneCallerBook(pbx.Name.Trim(), cloud?.Book?.Description) };
        }
        if (!string.IsNullOrWhiteSpace(cloud?.Counterparty?.Name)) return cloud;
        // A missing CRM id becomes empty. OpenClientOnAnswer.Decide then treats the card as having
        // nothing to open.
        return (cloud ?? Empty()) with { Counterparty = new PhoneCounterparty(pbx.CrmId ?? "", pbx.Name.Trim(),
            cloud?.Counterparty?.Kind, cloud?.Counterparty?.Tags) };
    }

    private static PhoneCallerCard Empty() => new PhoneCallerCard(
        null, null, null, null, null, null, null, false, false, null, null,
        null, null, null, null, null, null, null, null, null, null);
}
