using System;

namespace VelreVan.Home;

/// <summary>
/// A prepared execution of one presence emission.
/// </summary>
public readonly record struct PresenceExec : IEquatable<PresenceExec>
{
    /// <summary>Create a prepared execution.</summary>
    /// <param name="Kind">Which emission this is.</param>
    /// <param name="Reason">Operator-facing reason.</param>
    /// <param name="Retryable">The retryable flag.</param>
    public PresenceExec(PresenceExecKind Kind, string? Reason = null, bool Retryable = false)
    {
        // Parameters share the property names, so the this. qualifier is required; without it each
        // line would assign the parameter to itself and leave the property at its default.
        this.Kind      = Kind;
        this.Reason    = Reason;
        this.Retryable = Retryable;
    }

    /// <summary>Which <see cref="PresenceExecKind"/> this is.</summary>
    public PresenceExecKind Kind { get; init; }
    /// <summary>Operator-facing reason.</summary>
    public string?          Reason { get; init; }
    /// <summary>The <c>retryable</c> flag.</summary>
    public bool             Retryable { get; init; }

    /// <summary>Deconstruct into kind, reason and retryable flag.</summary>
    public void Deconstruct(out PresenceExecKind Kind, out string? Reason, out bool Retryable)
    {
        // The out parameters follow the constructor's order (kind, reason, retryable), so
        // deconstructing a value and passing the parts back to the constructor yields an equal
        // value.
        Kind      = this.Kind;
        Reason    = this.Reason;
        // Because None is the first enum member, default(PresenceExec) has the same fields as
        // None.
        Retryable = this.Retryable;
    }

    /// <summary>An execution of kind <see cref="PresenceExecKind.None"/>.</summary>
    public static readonly PresenceExec None =
        new PresenceExec(PresenceExecKind.None);
}
