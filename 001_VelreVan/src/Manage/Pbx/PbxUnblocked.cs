namespace VelreVan.Manage.Pbx;

/// <summary>One caller who escaped the watch (weblink <c>aa_watch.unblocked</c>): only who and when.</summary>
public sealed record PbxUnblocked(string Address, string At);
