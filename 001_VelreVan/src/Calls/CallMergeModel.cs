namespace VelreVan.Calls;

/// Where each leg of the merge stands.
public enum MergeLegState { Waiting, Referred, Joined, Failed }

/// Where the merge as a whole stands.
public enum MergePhase { Joining, Referring, Done, Failed }
