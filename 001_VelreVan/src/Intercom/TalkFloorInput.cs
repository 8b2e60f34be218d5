/*
 * Immutable record grouping a clock value, talk mode, three flags and an optional timestamp.
 */
using Garvora.Voip;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

public sealed record TalkFloorInput(
    double Now, TalkMode Mode, bool PttDown, bool Speaking, bool Held, double? LastOnAt);
