// Stand-in for the maker's Garvora.Core library (not in the tree): the brand registry, read from settings.
using System.Text.Json;

namespace Garvora.Core.Config;

/// <summary>
/// The brands the program may talk to. They are read once from the settings: the environment variable
/// <c>GARVORA_BRANDS</c> (a path to a settings file, or the JSON itself), else <c>garvora-brands.json</c> beside the
/// program. The file is <c>{"default": "...", "brands": [{"domain", "apiBase", "adminWebBase", "wsUrl", "circuit":
/// "aws"|"yc", "contour", "issuer", "dataBucket"}]}</c>; contour defaults to the circuit's name, issuer to apiBase,
/// dataBucket to the domain.
/// </summary>
public static class Brands
{
    public const string EnvVar = "GARVORA_BRANDS";
    public const string FileName = "garvora-brands.json";

    private static readonly Lazy<(IReadOnlyList<BrandInfo> All, BrandInfo? Default)> Loaded = new(Load);

    public static IReadOnlyList<BrandInfo> All => Loaded.Value.All;

    /// <summary>The default brand: the one the settings name, else the first.</summary>
    public static BrandInfo Default => Loaded.Value.Default
        ?? throw new InvalidOperationException($"no brand configured: set {EnvVar} or ship {FileName}");

    /// <summary>The brand whose API origin has the host (and port) of <paramref name="apiRoot"/>.</summary>
    public static BrandInfo? ByHost(string apiRoot)
    {
        if (!Uri.TryCreate(apiRoot, UriKind.Absolute, out var u)) return null;
        return All.FirstOrDefault(b => Uri.TryCreate(b.ApiBase, UriKind.Absolute, out var a)
                                       && string.Equals(a.Host, u.Host, StringComparison.OrdinalIgnoreCase)
                                       && a.Port == u.Port);
    }

    public static BrandInfo? ByDomain(string domain) =>
        All.FirstOrDefault(b => string.Equals(b.Domain, domain?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<BrandInfo> OfCircuit(BrandCircuit circuit) => All.Where(b => b.Circuit == circuit);

    public static string WsUrlFor(BrandInfo brand) => brand.WsUrl;

    private static (IReadOnlyList<BrandInfo>, BrandInfo?) Load()
    {
        var env = Environment.GetEnvironmentVariable(EnvVar)?.Trim();
        string? json = null;
        if (!string.IsNullOrEmpty(env))
            json = env.StartsWith('{') ? env : File.ReadAllText(env);
        else if (Path.Combine(AppContext.BaseDirectory, FileName) is var path && File.Exists(path))
            json = File.ReadAllText(path);
        if (json == null) return ([], null);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var list = new List<BrandInfo>();
        if (root.TryGetProperty("brands", out var arr))
            foreach (var b in arr.EnumerateArray())
            {
                string? S(string name) => b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                var domain = S("domain") ?? throw new InvalidDataException($"{FileName}: a brand has no domain");
                var api = S("apiBase") ?? throw new InvalidDataException($"{FileName}: {domain} has no apiBase");
                if (!Uri.TryCreate(api, UriKind.Absolute, out _))
                    throw new InvalidDataException($"{FileName}: {domain} apiBase is not an absolute URL");
                var circuit = string.Equals(S("circuit"), "yc", StringComparison.OrdinalIgnoreCase) ? BrandCircuit.Yc : BrandCircuit.Aws;
                list.Add(new BrandInfo(
                    domain,
                    api.TrimEnd('/'),
                    (S("adminWebBase") ?? api).TrimEnd('/'),
                    S("wsUrl") ?? throw new InvalidDataException($"{FileName}: {domain} has no wsUrl"),
                    circuit,
                    S("contour") ?? circuit.ToString().ToLowerInvariant(),
                    (S("issuer") ?? api).TrimEnd('/'),
                    S("dataBucket") ?? domain));
            }
        var def = root.TryGetProperty("default", out var d) && d.ValueKind == JsonValueKind.String
            ? list.FirstOrDefault(b => string.Equals(b.Domain, d.GetString(), StringComparison.OrdinalIgnoreCase))
            : null;
        return (list, def ?? list.FirstOrDefault());
    }
}
