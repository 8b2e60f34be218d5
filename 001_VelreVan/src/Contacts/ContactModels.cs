namespace VelreVan.Contacts;

/// <summary>Where a contact is saved.</summary>
public enum SavePlace { Business, Mine }

/// <summary>Which list a row was read from.</summary>
public enum ContactSource { Colleagues, Mine, Phone }

/// <summary>What the phone's own contact book allows.</summary>
public enum PhoneBookAccess { Unavailable, Ask, Denied, Allowed }

/// <summary>Why a reminder is being set.</summary>
public enum ReminderWhy { Busy, Missed, Later }
