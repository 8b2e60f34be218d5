
/*
 * Enums for reminder reasons, messenger handling, save place, contact source and phone-book
 * access.
 */
namespace VelreVan.Contacts;

public enum ReminderWhy
{
    Busy,

    Missed,

    Later,
}

public enum MessengerMode
{
    Link,

    CopyOpen,
}

public enum SavePlace
{
    Business,

    Mine,
}

public enum ContactSource
{
    Colleagues,

    Mine,

    Phone,
}

public enum PhoneBookAccess
{
    Unavailable,

    Ask,

    Denied,

    Allowed,
}
