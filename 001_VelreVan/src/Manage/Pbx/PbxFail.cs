/*
 * Enums for how a PBX error is handled, the user's role, revision handling and step state.
 */
using System.Net.Sockets;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxErrorAction
{
    Show,
    FieldError,
    ReloadCanon,
    ReloadSetup,
    ConfirmForce,
    Blocked,
    OpenWeb,
    CloseForm,
    Relogin,
    Retry,
    Bug,
}

/// <summary>
/// Owner is the zero member, so an unset PbxRole reads as Owner.
/// </summary>
public enum PbxRole
{
    Owner,
    Writer,
    Reader,
    Self,
}

public enum PbxRevMode
{
    None,
    Send,
    Required,
    ExpectedRevision,
}

public enum PbxStep
{
    Idle,
    Running,
    Ok,
    Fail,
}
