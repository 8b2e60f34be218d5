namespace VelreVan.Calls;

/// <summary>Which side rings first.</summary>
public enum CallWayKind
{
    /// <summary>
    /// Which side rings first: the app or the mobile.
    /// </summary>
    App,
    Mobile,
}
