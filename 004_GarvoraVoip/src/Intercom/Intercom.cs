/*
 * Declares three immutable records with value equality, holding text segments, reply details and
 * per-session usage figures.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace Garvora.Voip.Intercom;
public sealed record IcomText(bool Mine, bool Translated, int Seg, string Text, string Lang);
public sealed record IcomReply(int Seg, string Lang, int Words, bool Echo);
/// <summary>
/// RecvVoicedSec is optional and defaults to zero when callers omit it.
/// </summary>
public sealed record IcomUsage(string Session, double SentSec, double HeardSec, double RecvSec, int PromptTokens, double SentShare, double RecvVoicedSec = 0);
