using System.Collections.Generic;

namespace VelreVan.Transfer;

/// <summary>
/// One of the agent's transfer shortcuts. Kinds are <c>ext</c> (another agent's extension),
/// <c>group</c> (a call group) and <c>external</c> (a free number).
/// </summary>
public sealed record TransferFavorite(string Kind, string Target, string? Label = null,
    string? Name = null, bool Disabled = false)
{
    /// <summary>Kind: another agent's extension.</summary>
    public const string KindExt = "ext";
    /// <summary>Kind: a call group.</summary>
    public const string KindGroup = "group";
    /// <summary>Kind: a free outbound number.</summary>
    public const string KindExternal = "external";

    /// <summary>External = a free number (other kinds are internal).</summary>
    public bool External => Kind == KindExternal;
    /// <summary>Persisted identity (unique per agent list).</summary>
    public string Key => Kind + "-" + Target;
    /// <summary>Display: label, else the resolved name, else the target.</summary>
    public string Title => string.IsNullOrWhiteSpace(Label) ? (string.IsNullOrWhiteSpace(Name) ? Target : Name!) : Label!;
}

/// <summary>The agent list plus its cap and whether external entries are allowed.</summary>
public sealed record TransferFavoritesList(IReadOnlyList<TransferFavorite> Items, bool ExternalAllowed, int Max)
{
    /// <summary>At the cap.</summary>
    public bool Full => Items.Count >= Max;
}
