using System.Collections.Generic;

namespace VelreVan.Board;

/// <summary>One operator's row on the wall screen.</summary>
public sealed record WallOperator(
    string Extension,                 // phone extension.
    string Name,                      // operator name.
    WallOperatorStatus Status,        // derived operator status.
    string Reason,                    // short evidence word.
    IReadOnlyList<string> Queues);    // which of the supervised queues they serve.
