using VelreVan.Api;

namespace VelreVan.Device;

/// <summary>
/// The closed set of ways a requested connection can end.
/// </summary>
public abstract record ConnectOutcome
{
	/// <summary>
	/// The account exists and is active. <paramref name="Created"/> tells
	/// first sign-in from reconnection.
	/// </summary>
	public sealed record Connected(PhoneDeviceAccount Account, bool Created) : ConnectOutcome;

	/// <summary>
	/// The account was found but has no extension yet.
	/// </summary>
	public sealed record NoExtension() : ConnectOutcome;

	/// <summary>
	/// Self-service is disabled for the account.
	/// </summary>
	public sealed record SelfServiceDisabled() : ConnectOutcome;

	/// <summary>
	/// The account has reached its device limit; the already registered devices
	/// come back so the client can say which one is in the way.
	/// </summary>
	public sealed record DeviceLimit(IReadOnlyList<PhoneDevice> Devices) : ConnectOutcome;

	/// <summary>
	/// This application version is not deployed for the account.
	/// </summary>
	public sealed record NotDeployed() : ConnectOutcome;

	/// <summary>
	/// The account's own PBX is not ready yet.
	/// </summary>
	public sealed record PbxNotReady() : ConnectOutcome;

	/// <summary>The portal itself could not be reached.</summary>
	public sealed record Offline() : ConnectOutcome;

	/// <summary>
	/// A refusal with the server's own status, code and message.
	/// </summary>
	public sealed record Failed(int Status, string Code, string Message) : ConnectOutcome;
}
