/*
 * Pairs a search entry with the contact source it came from.
 */
namespace VelreVan.Contacts;

public sealed record OtherSourceHit(ContactSource Source, SearchItem Item);
