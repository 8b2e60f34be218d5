using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// What the engine reads and keeps about the signalling path: the account's cloud, the saved
/// transport switches, the remembered route and the current network. Defaults keep nothing.
/// </summary>
public sealed record PhoneSignalingOptions
{
	public Func<string?> AccountCloud { get; init; } = () => null;
	public Func<string?> LoadSwitches { get; init; } = () => null;
	public Action<string> SaveSwitches { get; init; } = _ => { };
	public Func<SignalingRouteMemory?> LoadRoute { get; init; } = () => null;
	public Func<PhoneNetwork> Network { get; init; } = NetworkFingerprint.Current;
}
