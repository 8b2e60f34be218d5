/*
 * Immutable record pairing a listener id with a language string, compared by value.
 */
using Garvora.Voip;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

public sealed record TalkListener(string Id, string Lang);
