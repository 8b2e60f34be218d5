using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// A wall tile together with its value and tone.
/// A record with value-equality, so snapshots can be compared.
/// </summary>
public sealed record WallTileView(
    PhoneSsWallTile Tile,
    WallValue Value,
    WallTone Tone);

/// <summary>
/// A wall cell's value.
/// </summary>
public abstract record WallValue
{
	/// <summary>
	/// The private constructor allows only the nested records to derive, so the set of cases is
	/// closed and a switch over them stays complete.
	/// </summary>
	private WallValue()
	{
	}

	public sealed record Count(int N) : WallValue;

	public sealed record Seconds(int Sec) : WallValue;

	public sealed record Percent(int Pct) : WallValue;

	/// <summary>
	/// Votes is null when no count is given, which differs from a count of zero.
	/// </summary>
	public sealed record Rating(double Avg, int? Votes) : WallValue;

	public sealed record OfStaffed(int Ready, int Staffed) : WallValue;

	public sealed record Unknown : WallValue;

	public sealed record NoSample : WallValue;

	// ---------- static singletons (immutable, safe to share) ----------
	public static readonly WallValue UnknownValue = new Unknown();
	/// <summary>
	/// Unknown and NoSample carry no fields, so every instance equals these shared ones.
	/// </summary>
	public static readonly WallValue NoSampleValue = new NoSample();

	// ---------- convenience: is this cell blank? ----------
	/// <summary>True for both Unknown and NoSample – the "no data" states.</summary>
	public bool IsBlank => this is Unknown or NoSample;
}
