/*
 * Quality and help-result enums, and a diag link port that reports readiness and puts bytes by
 * kind.
 */
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using VelreVan.Api;
using VelreVan.Api.Model;
using VelreVan.Cache;
using Garvora.Voip;
using Garvora.Voip.Media;

namespace VelreVan.Diag;

public enum QualitySource
{
    Call,

    Check,
}

/// <summary>
/// Works is the zero member here while HelpState starts at NeedsFix, so unset values of the two
/// differ.
/// </summary>
public enum HelpRowResult
{
    Works,

    NeedsFix,

    CouldNotVerify,

    NotDone,
}

public enum HelpState
{
    NeedsFix,

    Warn,

    Works,

    NotChecked,
}

public interface IPaDiagLink
{
    bool Ready { get; }

    Task<PaDiagPutResult> PutAsync(string kind, byte[] bytes, CancellationToken ct);
}
