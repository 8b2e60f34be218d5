// Stand-in for the maker's Garvora.Auth library (not in the tree): results and credentials of an additional sign-in.
namespace Garvora.Auth.Sessions;

/// <summary>Why a sign-in needs the user.</summary>
public enum NeedsSignInReason
{
    /// <summary>The server refused the e-mail and password.</summary>
    WrongPassword,
    /// <summary>The server asks for a further step (such as a one-time code) that only the user can give.</summary>
    ChallengeRequired,
}

/// <summary>How the user proves who they are in another contour.</summary>
public abstract record AdditionalCredential
{
    private AdditionalCredential() { }

    public sealed record Password(string Email, string Secret) : AdditionalCredential
    {
        // The secret stays out of logs.
        public override string ToString() => $"Password {{ Email = {Email} }}";
    }
}

/// <summary>The outcome of signing in to another contour beside the main session.</summary>
public abstract record AdditionalResult
{
    private AdditionalResult() { }

    /// <summary>Signed in; the contour now has a session.</summary>
    public sealed record Accepted : AdditionalResult;

    /// <summary>The contour is the main session's own.</summary>
    public sealed record AlreadyMain : AdditionalResult;

    /// <summary>The contour has no account for this e-mail.</summary>
    public sealed record NoAccount : AdditionalResult;

    /// <summary>There is no main session to add to.</summary>
    public sealed record NoMainSession : AdditionalResult;

    /// <summary>The account belongs to another person than the main session's.</summary>
    public sealed record OtherPerson : AdditionalResult;

    /// <summary>The contour does not allow this sign-in.</summary>
    public sealed record NotAllowed : AdditionalResult;

    /// <summary>The accounts must be linked first; the ticket carries that on.</summary>
    public sealed record LinkRequired(string? Ticket) : AdditionalResult;

    public sealed record NeedsSignIn(NeedsSignInReason Reason) : AdditionalResult;

    /// <summary>The attempt failed; <see cref="Code"/> says how ("offline", "http_500", ...).</summary>
    public sealed record Error(string Code) : AdditionalResult;
}
