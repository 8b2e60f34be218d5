using System.Collections.Generic;

namespace VelreVan.Api {

    /// <summary>Audio packetization plan negotiated by the phone.</summary>
    public sealed record PhonePlan(
        int SlotSec,
        int Slots,
        IReadOnlyList<PhonePlanRow> Rows) {

        /// <summary>The variants this plan offers; empty by default.</summary>
        public IReadOnlyList<PhonePlanVariant> Variants { get; init; } = [];

        /// <summary>Id of the variant currently in use, if any.</summary>
        public string? ActiveVariantId { get; init; }
    }
}
