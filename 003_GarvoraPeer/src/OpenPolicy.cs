namespace Garvora.Peer;

public sealed record OpenPolicy(bool StrangersShow = false, bool PairWindow = false);
