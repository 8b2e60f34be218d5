namespace VelreVan.Contacts;

/// <summary>Which personal-contacts location a save targets.</summary>
public sealed record SaveTarget(string Id, string Name, int? Matches = null)
{
    /// <summary>
    /// True only for more than one match; null, zero or one give false.
    /// </summary>
    public bool Several => Matches is > 1;
}

/// <summary>A request to save a number as a personal contact.</summary>
public sealed record SaveContactRequest(string Phone, string Name = "", SaveTarget? Target = null, string? OwnerId = null, string? LocationId = null);
