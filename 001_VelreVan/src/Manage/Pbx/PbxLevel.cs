/*
 * Four severity levels; the zero member and default is Ok.
 */
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxLevel
{
    Ok,
    Warn,
    Error,
    Unknown,
}
