namespace VelreVan.Coach;

/// <summary>
/// Transkriptzeile im Coach-Feed.
/// </summary>
public sealed record CoachFeedLine(
    int Seq, string Speaker, string Text, long? AtMs = null, int Ord = 0)
{
    /// <summary>Kennung der Zeile aus Sprecher und Seq.</summary>
    public string Id => $"{Speaker}-{Seq}";
}

/// <summary>
/// Vorschlagskarte im Feed; `Seq` ist die Seq des Transkriptsatzes,
/// nach dem die Karte einzuordnen ist, falls bekannt.
/// </summary>
public sealed record CoachFeedHint(
    CoachCard Card, bool Preliminary = false, int? Seq = null);

/// <summary>
/// Vorgemerkte Karte, die bei `Seq` einzuordnen ist.
/// </summary>
public readonly record struct CoachPendingHint(string Id, int Seq);
