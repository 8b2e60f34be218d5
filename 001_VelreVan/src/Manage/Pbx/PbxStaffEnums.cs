/*
 * Staff states and staff list filters; Online is the default state.
 */
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxStaffState
{
    Online,
    Offline,
    Disabled,
    NoPhone,
    Unknown,
}

public enum PbxStaffFilter
{
    All,
    Problem,
    Offline,
    NoPhone,
}
