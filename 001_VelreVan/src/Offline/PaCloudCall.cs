using System.Text.Json;
using System.Text.Json.Nodes;
namespace VelreVan.Offline;

/// <summary>
/// One cloud call, described, not sent: the path, the JSON body, and the SendsRevs flag.
/// </summary>
public sealed record PaCloudCall( string Path, JsonObject Body, bool SendsRevs = false );
