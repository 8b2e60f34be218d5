/*
 * Immutable records carrying a board snapshot or today view with its source, completeness,
 * coverage details and an optional expiry in milliseconds.
 */
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Board;

public sealed record PaBoardSnapshotFrame(
	string SnapshotId,
	bool Complete,
	string Source,
	BoardSnapshot Snapshot,
	IReadOnlyList<string> Omitted,
	long? ValidUntilMs);

public sealed record PaBoardTodayFrame(
	BoardToday Today,
	PaBoardCoverage Coverage,
	string Source,
	long? ValidUntilMs);

public sealed record PaBoardCoverage(
	string Source,
	long? FromMs,
	bool Complete,
	string Settings,
	string Tz,
	string Reason);
