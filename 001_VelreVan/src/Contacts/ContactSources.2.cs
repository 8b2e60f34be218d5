/*
 * Any book access other than the default value adds the Phone tab, but searching that book needs
 * Allowed.
 */
namespace VelreVan.Contacts;

public static class ContactSources
{
    public static IReadOnlyList<ContactSource> Tabs(PhoneBookAccess book) =>
        book != default(PhoneBookAccess)
            ? [ContactSource.Colleagues, ContactSource.Mine, ContactSource.Phone]
            : [ContactSource.Colleagues, ContactSource.Mine];

    public static bool BookSearchable(PhoneBookAccess book) => book == PhoneBookAccess.Allowed;
}
