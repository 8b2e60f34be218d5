using System.Collections.Immutable;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Order;

/// <summary>
/// Ergebnis eines <see cref="IPhoneSsClient"/>-Aufrufs: entweder der Wert
/// oder ein <see cref="PhoneSsFailure"/>.
/// </summary>
public sealed record OrderResult<T>(T? Value, PhoneSsFailure? Failure)
    where T : class
{
    /// <summary>
    /// Sets only Value and leaves Failure null, so callers can tell success by a null Failure.
    /// </summary>
    public static OrderResult<T> Ok(T value) => new(value, null);
    /// <summary>
    /// Sets only Failure and leaves Value null; the public constructor can still build both or
    /// neither.
    /// </summary>
    public static OrderResult<T> Fail(PhoneSsFailure f) => new(null, f);
}

/// <summary>
/// Der ViewModel-Zustand des kompletten Bestell-Flows. Unveränderlich.
/// </summary>
public sealed record OrderUiState(
    OrderStage Stage = OrderStage.Loading,
    string LocationId = "",
    PhoneSsContext? Ctx = null,
    string PresetId = "micro",
    PhoneOrderQuote? Quote = null,
    long? PriceChangedFrom = null,
    bool Consent = false,
    PhonePbxOrder? Order = null,
    PhonePayment? Payment = null,
    bool Polling = false,
    bool Slow = false,
    OrderBusy? Busy = null,
    string? ErrorKey = null,
    string? ReasonKey = null,
    ReturnResult? ReturnResult = null)
{
    /// <summary>Seite überhaupt anzeigen?</summary>
    public bool Visible(PhoneSsEntry entry) => Ctx is not null && entry.Visible(Ctx);

    /// <summary>
    /// Das geladene Quote, sofern es zum Standort der Bestellung passt;
    /// sonst das Quote der Bestellung.
    /// </summary>
    public PhoneOrderQuote? ActiveQuote
    {
        get
        {
            // Reads Quote once so the null test and the returned value use the same reference.
            var q = Quote;
            // A loaded quote wins while no order exists or while it matches the order's location;
            // once the location differs, the order's own quote is shown, and the result is null
            // when neither applies.
            return q is not null && (Order is null || q.LocationId == Order.LocationId)
                ? q
                : Order?.Quote;
        }
    }
}

/// <summary>
/// Ausgangsbeschreibung am Flow-Rand: die Web-UI führt sie aus.
/// </summary>
public abstract record OrderEffect
{
    /// <summary>Externe URL öffnen.</summary>
    public sealed record OpenExternal(string Url) : OrderEffect;

    /// <summary>
    /// Neuer Bestellkontext liegt vor.
    /// Trägt den neuen Kontext nicht — die Web-UI holt ihn selbst.
    /// </summary>
    public sealed record ContextChanged() : OrderEffect;
}
