namespace VelreVan.Session;

// Lokální data patří osobě, která je na zařízení zapsala (marka).
// Při změně osoby se rozhodne, zda data zůstanou, převezmou se,
// nebo se smažou.

/// <summary>Co se stane s lokálními daty předchozí osoby.</summary>
public abstract record PersonChange
{
    /// <summary>Bez změny: marka odpovídá přihlášené osobě.</summary>
    public sealed record Same : PersonChange;

    /// <summary>Žádná marka: data se převezmou (obnova session, nebo
    /// žádné zbytky nezůstaly).</summary>
    public sealed record Adopt :
        PersonChange;

    /// <summary>Cizí marka, nebo žádná marka se zbytky: data pryč.</summary>
    public sealed record Wipe(string? PreviousSub) :
        PersonChange;
}

/// <summary>Nedokončené odpojení zařízení.</summary>
public sealed record PendingDisconnect(string Sub, string OwnerId,
    string LocationId, string DeviceId);

public static class PersonGuard
{
    /// <summary>Rozhodnutí podle marky uložených dat, přihlášené osoby,
    /// obnovy session a toho, zda zůstaly zbytky.</summary>
    public static PersonChange Decide(string? marker, string? sub,
                              bool restoring, bool leftovers) =>
        marker == sub ? new PersonChange.Same()
            : marker is not null ? new PersonChange.Wipe(marker)
            : restoring || !leftovers ? new PersonChange.Adopt()
            : new PersonChange.Wipe(null);
}
