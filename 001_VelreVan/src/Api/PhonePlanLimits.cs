namespace VelreVan.Api {

    /// <summary>The ceilings applied to a plan.</summary>
    public sealed record PhonePlanLimits(int SlotSec, int MaxSlots);
}
