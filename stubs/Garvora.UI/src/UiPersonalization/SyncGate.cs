// Stand-in for the maker's view personalization library (Garvora.UiPersonalization): whether the
// view may be synced with the account now, and if not, what stands in the way.
namespace Garvora.UiPersonalization;

/// <summary>What the user can do about a problem.</summary>
public enum ProblemFix
{
    None,
    Retry,
    SignIn,
    CheckCertificate,
}

/// <summary>A problem of the sync: its code and the fix offered.</summary>
public sealed record UiProblem(string Code, ProblemFix Fix);

public static class SyncGate
{
    /// <param name="Enabled">The view panel is on.</param>
    /// <param name="OptedIn">The person agreed to sync.</param>
    /// <param name="Identity">Whose view, or null when unknown.</param>
    /// <param name="Personal">The device is the person's own (not shared).</param>
    /// <param name="Online">A network is available.</param>
    /// <param name="App">The app whose view is synced.</param>
    /// <param name="Cloud">Cloud sync is switched on.</param>
    public sealed record Input(bool Enabled, bool OptedIn, PrefIdentity? Identity, bool Personal, bool Online, string App, bool Cloud);

    public abstract record State
    {
        private State() { }

        /// <summary>The panel or cloud sync is off.</summary>
        public sealed record Off : State;

        /// <summary>The person has not agreed to sync.</summary>
        public sealed record NotOptedIn : State;

        public sealed record Blocked(UiProblem Problem) : State;

        public sealed record Ready(PrefIdentity Identity) : State;
    }

    public static State Evaluate(Input i)
    {
        if (!i.Enabled || !i.Cloud) return new State.Off();
        if (!i.OptedIn) return new State.NotOptedIn();
        if (i.Identity is null) return new State.Blocked(new UiProblem("signed_out", ProblemFix.SignIn));
        if (!i.Personal) return new State.Blocked(new UiProblem("shared_device", ProblemFix.None));
        if (!i.Online) return new State.Blocked(new UiProblem("offline", ProblemFix.Retry));
        return new State.Ready(i.Identity);
    }
}
