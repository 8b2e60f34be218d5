/*
 * Desk-phone enums: dial policy, bind method, notice results and free-phone claim stages; Off is
 * the default policy.
 */
using VelreVan.Api;
using VelreVan.Device;

namespace VelreVan.DeskPhones;

public enum DeskPhoneDialPolicy
{
    Off,
    Open,
    Pin,
}

public enum DeskPhoneBindMethod
{
    Dial,
    Admin,
    Auto,
    StaffLeft,
    Migration,
    App,
    Other,
}

public enum DeskPhoneNoticeResult
{
    Detached,
    NotMine,
    Failed,
}

public enum FreePhoneClaimStage
{
    Ready,

    Busy,

    Done,

    Already,

    Failed,

    Refused,
}
