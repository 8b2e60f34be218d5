/*
 * Outcome of a gathering step: complete, usable though unfinished, or timed out.
 */
using System.Threading.Channels;

namespace Garvora.Voip;

public enum GatherOutcome { Complete, Usable, Timeout }
