/*
 * Registration states of the local line; the zero member, and so the default, is Disabled.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Peer;
using VelreVan.Api;

namespace VelreVan.Calls;

public enum LocalLineStatus
{
    Disabled,

    NeedPassword,

    NoRegister,

    Registering,

    Registered,

    Failed,

    AuthFailed,
}
