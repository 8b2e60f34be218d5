using System.Threading.Tasks;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>
/// PA aggregate-call reads used by local board history.
/// </summary>
public interface IPaCallsPort
{
    /// <summary>
    /// Whether the port can be read right now.
    /// </summary>
    bool Live();
    /// <summary>
    /// A null cursor asks for the first page; limit sets the page size.
    /// </summary>
    Task<PaOutcome> PageAsync(string? cursor, int limit);
}
