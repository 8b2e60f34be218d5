using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// The PBX link the engine follows: the trust state of the point and, when the direct PA
/// session is wanted, the sockets it opens.
/// </summary>
public sealed record PhoneLinkOptions(PaLinkState? State = null, IPbxSocketFactory? Sockets = null);
