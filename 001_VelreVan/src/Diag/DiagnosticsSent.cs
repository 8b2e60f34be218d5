/*
 * Result of a diagnostics send: the diag id shared by every posted event, and how many event parts
 * were posted.
 */
namespace VelreVan.Diag;

public sealed record DiagnosticsSent(string DiagId, int Parts);
