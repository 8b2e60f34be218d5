namespace VelreVan.DeskPhones;

/// <summary>How the current device owns a desk phone.</summary>
public enum DeskPhoneBindMethod { Dial, Admin, Auto, StaffLeft, Migration, App, Other }

/// <summary>Dial rule of the desk phone.</summary>
public enum DeskPhoneDialPolicy { Off, Open, Pin }

/// <summary>What the notice did to the local setting.</summary>
public enum DeskPhoneNoticeResult { Detached, NotMine, Failed }

