namespace VelreVan.Contacts;

/// <summary>Which tabs to show / whether to search the phone-book limb, from consent.</summary>
public static class ContactSources
{
    /// <summary>Tabs, in order. None of them asks anything itself.</summary>
    public static IReadOnlyList<ContactSource> Tabs(PhoneBookAccess book) => book switch
    {
        default(PhoneBookAccess) => [ContactSource.Colleagues, ContactSource.Mine],
        _ => [ContactSource.Colleagues, ContactSource.Mine, ContactSource.Phone],
    };

    /// <summary>Permission is only an OS accessibility state. The consent belongs to this app.</summary>
    public static bool BookSearchable(PhoneBookAccess book) => book == PhoneBookAccess.Allowed;
}
