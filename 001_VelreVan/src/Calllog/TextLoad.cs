using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>The load state of one language's file of the PBX text bundle: nothing requested, a
/// request in flight, the texts loaded, or the request failed.</summary>
public abstract record TextLoad
{
    /// <summary>Nothing requested yet.</summary>
    public static readonly TextLoad IdleValue = new Idle();

    /// <summary>A request is in flight.</summary>
    public static readonly TextLoad LoadingValue = new Loading();

    /// <summary>
    /// Compare by type, or use the shared IdleValue, rather than relying on any one instance.
    /// </summary>
    public sealed record Idle : TextLoad
    {
        /// <summary>
        /// Callers can create more instances, but records compare by value, so two Idle states are
        /// still equal.
        /// </summary>
        public Idle() { }
    }

    /// <summary>
    /// Like Idle, it carries no data, so every Loading compares equal to LoadingValue.
    /// </summary>
    public sealed record Loading : TextLoad
    {
        public Loading() { }
    }

    /// <summary>The texts the request returned.</summary>
    public sealed record Loaded(PhoneCallText Text) : TextLoad;

    /// <summary><c>Status</c> is the API error's status, or -1 for any other fault;
    /// <c>Offline</c> is the API error's offline flag.</summary>
    public sealed record Failed(int Status, bool Offline) : TextLoad;

    /// <summary>Classifies a text request's exception (<see cref="TextLoad.Failed"/>'s vocabulary).</summary>
    public static Failed Of(Exception e) => e is PhoneApiException api
        ? new Failed(api.Status, api.Offline)
        : new Failed(-1, false);
}
