using System.Threading;

namespace VelreVan.Calllog;

/// <summary>Counters for one call-log sync, rendered as a single line for the diag report.</summary>
/// <remarks>Thread-safety: counters may be bumped from different threads, so increments go
/// through Interlocked and Snapshot reads via Volatile. Fields stay public.</remarks>
public sealed class CalllogStats
{
    /// <summary>
    /// Public fields so Inc and Add can take them by ref; writers should go through those helpers,
    /// or Snapshot may show a stale or lost count.
    /// </summary>
    public int CloudMine, CloudLocation, SinceSent, SinceOk, SinceFailed,
        Messages, Rows, Rejected, BadBody, Foreign, PaPages;

    /// <summary>
    /// Interlocked keeps concurrent bumps from losing updates; a plain ++ from two threads can drop
    /// one.
    /// </summary>
    internal void Inc(ref int field) => Interlocked.Increment(ref field);

    internal void Add(ref int field, int n) => Interlocked.Add(ref field, n);

    /// <summary>Counts a cloud-swept segment by its scope: "location" goes to CloudLocation,
    /// anything else to CloudMine.</summary>
    public void CountCloud(string scope)
    {
        // Exact, case-sensitive match: "Location" or null counts as CloudMine.
        if (scope == "location") Inc(ref CloudLocation);
        else Inc(ref CloudMine);
    }

    /// <summary>One line for the diag report. Values read via Volatile.Read.</summary>
    public string Snapshot() =>
        $"cloudMine={Volatile.Read(ref CloudMine)} cloudLocation={Volatile.Read(ref CloudLocation)} sinceSent={Volatile.Read(ref SinceSent)} " +
        $"sinceOk={Volatile.Read(ref SinceOk)} sinceFailed={Volatile.Read(ref SinceFailed)} messages={Volatile.Read(ref Messages)} " +
        $"rows={Volatile.Read(ref Rows)} rejected={Volatile.Read(ref Rejected)} badBody={Volatile.Read(ref BadBody)} foreign={Volatile.Read(ref Foreign)} " +
        $"paPages={Volatile.Read(ref PaPages)}";
}
