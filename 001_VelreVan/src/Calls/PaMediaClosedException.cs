using System.IO;

namespace VelreVan.Calls;

/// <summary>A read that ended because the stream was closed; <see cref="Reason"/> says why.</summary>
public sealed class PaMediaClosedException : IOException
{
    /// <summary>
    /// Why the stream closed.
    /// </summary>
    public string Reason { get; }

    public PaMediaClosedException(string reason) : base(reason) => Reason = reason;
}
