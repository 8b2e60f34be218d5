/*
 * Defines the AI consent states and a coach transport port that returns an IWsConnection for a URI
 * and an origin.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using Garvora.Core.Net;
using VelreVan;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.Coach;

/// <summary>
/// Unknown is the zero member, so an unset consent reads as Unknown.
/// </summary>
public enum AiConsentState
{
    Unknown,
    Granted,
    Declined,
}

[ExcludeFromCodeCoverage]
public interface ICoachTransport
{
    Task<IWsConnection> ConnectAsync(Uri uri, string origin, CancellationToken ct);
}
