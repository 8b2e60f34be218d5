// Stand-in for the maker's Garvora.Auth library (not in the tree): one signed-in contour.
using Garvora.Core.Config;

namespace Garvora.Auth.Sessions;

/// <summary>A session in one contour. <see cref="Main"/> marks the session the user signed in with first.</summary>
public sealed record ContourSession(
    string Contour,
    BrandInfo Brand,
    bool Main,
    string? Email,
    bool EmailVerified,
    string? Sub);
