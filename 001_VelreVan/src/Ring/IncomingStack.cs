using System.Collections.Generic;

namespace VelreVan.Ring;

/// <summary>
/// One line of the incoming list: the call, its group name, how long it has
/// waited and whether it is shown.
/// </summary>
public sealed record IncomingLine(
    string CallId, string GroupName, long? WaitMs, bool Shown);

/// <summary>
/// The list of incoming calls kept beside the ringing screen.
/// </summary>
/// <param name="Position">The call on the screen, out of <paramref name="Total"/>.</param>
/// <param name="Lines">The lines of the list.</param>
public sealed record IncomingStack(int Position, int Total, IReadOnlyList<IncomingLine> Lines);
