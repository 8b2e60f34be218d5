/*
 * Immutable record carrying read-only string lists and a string-to-string map.
 */
using System.Collections.Generic;
using Garvora.Voip;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

/// <summary>
/// Record equality compares these collections by reference, not by their contents.
/// </summary>
public sealed record TalkPlanResult(
    IReadOnlyList<string> Sessions,
    IReadOnlyDictionary<string, string> Translated,
    IReadOnlyList<string> Original,
    IReadOnlyList<string> SelfTranslate);
