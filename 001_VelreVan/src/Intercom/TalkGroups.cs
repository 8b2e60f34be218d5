using System.Runtime.Versioning;

namespace VelreVan.Intercom;

/// A colleague on the intercom: extension + human label. The label is
/// the extension while name resolution is still dormant — one source, the
/// peers endpoint resolves membership to names.
public sealed record TalkColleague(string Ext, string Label);

/// One group: members resolved through the peers endpoint; Mine is the
/// profile ext's own flag (the transport's structural leave guard keys off it).
public sealed record TalkGroup(string Code, string Name, int Members, bool Mine);
