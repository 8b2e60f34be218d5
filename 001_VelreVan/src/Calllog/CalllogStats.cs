using System.Threading;

namespace VelreVan.Calllog;

/// <summary>
/// Çağrı-kaydı eşitleme sayaçları. Sayaçlar <c>Interlocked</c> ile artırılır, <c>Volatile</c> ile okunur;
/// <see cref="Snapshot"/> hepsini tek satırda basar.
/// </summary>
public sealed class CalllogStats
{
    public int CloudMine, CloudLocation;
    public int SinceSent, SinceOk, SinceFailed;
    public int Messages, Rows, Rejected, BadBody, Foreign, PaPages;

    /// <summary>
    /// Fields are passed by ref so the atomic increment lands on the shared field itself.
    /// </summary>
    internal void Inc(ref int field) => Interlocked.Increment(ref field);

    internal void Add(ref int field, int n) => Interlocked.Add(ref field, n);

    /// <summary>Bulut verisini kapsamına göre sayar: "location" konuma, diğerleri kullanıcıya.</summary>
    public void CountCloud(string scope)
    {
        // Only the exact, case-sensitive string "location" counts as location; any other scope,
        // including null, counts as CloudMine.
        if (scope == "location") { Inc(ref CloudLocation); }
        else { Inc(ref CloudMine); }
    }

    /// <summary>Tek satırlık özet.</summary>
    public string Snapshot() =>
        $"cloudMine={Volatile.Read(ref CloudMine)} cloudLocation={Volatile.Read(ref CloudLocation)} sinceSent={Volatile.Read(ref SinceSent)} " +
        $"sinceOk={Volatile.Read(ref SinceOk)} sinceFailed={Volatile.Read(ref SinceFailed)} messages={Volatile.Read(ref Messages)} " +
        $"rows={Volatile.Read(ref Rows)} rejected={Volatile.Read(ref Rejected)} badBody={Volatile.Read(ref BadBody)} foreign={Volatile.Read(ref Foreign)} " +
        $"paPages={Volatile.Read(ref PaPages)}";
}
