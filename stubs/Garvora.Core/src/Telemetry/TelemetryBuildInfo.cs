// Stand-in for the maker's Garvora.Core library (not in the tree): the running build's identity.
using System.Reflection;

namespace Garvora.Core.Telemetry;

/// <summary>
/// The build of the running program, read from its entry assembly's informational version
/// ("1.2.3+&lt;commit&gt;", as the SDK writes it when the source revision is known).
/// </summary>
public sealed class TelemetryBuildInfo
{
    private static readonly Lazy<TelemetryBuildInfo?> Lazy = new(Read);

    private TelemetryBuildInfo(string? sha) => Sha = sha;

    /// <summary>The running build, or null when the program has no entry assembly.</summary>
    public static TelemetryBuildInfo? Current => Lazy.Value;

    /// <summary>The commit the build was made from, or null when the version carries none.</summary>
    public string? Sha { get; }

    private static TelemetryBuildInfo? Read()
    {
        var asm = Assembly.GetEntryAssembly();
        if (asm == null) return null;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = info.IndexOf('+');
        return new(plus < 0 ? null : info[(plus + 1)..]);
    }
}
