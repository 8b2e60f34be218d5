/*
 * Immutable records holding a coach answer card, an alert, and hint metadata.
 */
using System;
using System.Collections.Generic;

namespace VelreVan.Coach
{
    public sealed record CoachCard(string Id, string Title, string Answer, IReadOnlyList<string>? FollowUps = null)
    {
        /// <summary>
        /// Equality ignores FollowUps, so cards that differ only in their follow-ups compare equal,
        /// and GetHashCode uses the same three fields.
        /// </summary>
        public bool Equals(CoachCard? o) => o is not null && Id == o.Id && Title == o.Title && Answer == o.Answer;

        public override int GetHashCode() => HashCode.Combine(Id, Title, Answer);
    }
    public sealed record CoachAlert(string Kind, string Text, string? Detail = null);
    public sealed record CoachHintsMeta(bool Final = false, bool Rematch = false, int? Revision = null, string? CollectionId = null, bool Restored = false)
    {
        /// <summary>
        /// A shared instance with every field at its default.
        /// </summary>
        public static readonly CoachHintsMeta Empty = new();
    }
}
