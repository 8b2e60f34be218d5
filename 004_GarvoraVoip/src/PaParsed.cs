/*
 * Holds the result of parsing a frame as one of two nested records: Ok carries the parsed JSON
 * object, and Bad carries a code, a reason and an optional id.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using Garvora.Voip;

namespace Garvora.Voip
{
    public abstract record PaParsed {
    public sealed record Ok(JsonObject Frame) : PaParsed;
    /// <summary>
    /// Id defaults to null when the caller leaves it out.
    /// </summary>
    public sealed record Bad(
        string Code, 
        string Reason, 
        string? Id = null
        ) : PaParsed;
    }
}
