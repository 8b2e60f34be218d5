using System.Diagnostics.CodeAnalysis;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Represents a SIP registration state change event received from the PBX.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record PbxTrunkRegEvent(string At, string Kind, string State);
