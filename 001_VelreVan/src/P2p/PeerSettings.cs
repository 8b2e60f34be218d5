#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelreVan.P2p;

// Peer (computer-to-computer) settings: the persistence layer for the "does this computer answer?" toggle.
// PeerSettings holds the user's preferences; PeerSettingsStore loads them leniently (values outside the
// known sets fall back to own/reject/auto, a broken file reads as defaults) and saves them through an
// atomic tmp-file + move so a process kill never leaves a half-written settings file.

/// <summary>
/// The user's own "peer" toggle and answer preferences on a phone line. Default off.
/// </summary>
public sealed record PeerSettings
{
    /// <summary>Local name cap; <see cref="Clamp"/> truncates any input to it.</summary>
    public const int NameMax = 32;

    /// <summary><see cref="Blocked"/> cap, applied by <see cref="PeerSettingsStore"/> on normalize.</summary>
    public const int BlockedMax = 200;

    /// <summary>
    /// Normalize and ResolvedContour compare against these exact lowercase strings.
    /// </summary>
    public const string ContourAuto = "auto", ContourCom = "com", ContourRu = "ru";

    /// <summary>"The user turned the visibility toggle on" — gates everything.</summary>
    public bool Enabled { get; init; }

    /// <summary>Local name in presence/display. Empty = unset → display falls back to the supplied
    /// fallback name, else "Computer".</summary>
    public string Name { get; init; } = "";

    /// <summary>"all" · "own" (the default) · "off". An invalid stored value reads as own.</summary>
    public string Visibility { get; init; } = "own";

    /// <summary>"reject" (default) · "show". An invalid stored value reads as reject.</summary>
    public string Strangers { get; init; } = "reject";

    /// <summary>"Also accept from outside the network" — default on.</summary>
    public bool Internet { get; init; } = true;

    /// <summary>"auto" = resolved by region; "com" / "ru" pin the contour (auto for unknown values).</summary>
    public string Contour { get; init; } = ContourAuto;

    /// <summary>Always route through the relay.</summary>
    public bool AlwaysRelay { get; init; }

    /// <summary>Whether this computer shows up with a status in the other computer's list.</summary>
    public bool ShowStatus { get; init; } = true;

    /// <summary>Frozen mesh identity (a GUID minted on first normalize). A missing/blank stored value is
    /// replaced with <c>Guid.NewGuid</c>, so "" never survives Save.</summary>
    public string LocalDeviceId { get; init; } = "";

    /// <summary>Per-computer chosen names: remote device id → alias.</summary>
    public Dictionary<string, string> Aliases { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Blocked numbers, deduplicated and capped at the most recent <see cref="BlockedMax"/> on normalize.</summary>
    public List<string> Blocked { get; init; } = new();

    /// <summary>The line key derived from <see cref="LocalDeviceId"/>.</summary>
    [JsonIgnore] public string LineKey => "peer:" + LocalDeviceId;

    /// <summary>Display name = <see cref="Clamp"/>ed <see cref="Name"/>, else the (clamped)
    /// <paramref name="fallback"/>, else "Computer".</summary>
    public string DisplayName(string fallback)
    {
        var n = Clamp(Name);
        if (n.Length > 0) return n;
        var f = Clamp(fallback);
        return f.Length > 0 ? f : "Computer";
    }

    /// <summary>Strip ASCII control chars (any char below 32 plus DEL), trim, then truncate to
    /// <see cref="NameMax"/> characters without splitting a surrogate pair.</summary>
    public static string Clamp(string raw)
    {
        // Control characters are removed before the trim, so a name padded with tabs or newlines
        // still trims to its visible text.
        var filtered = new string(raw.Where(c => c >= 32 && c != 127).ToArray()).Trim();
        var units = 0;
        for (var i = 0; i < filtered.Length; i++)
        {
            // The limit counts code points, not chars: 32 emoji (64 UTF-16 chars) survive intact.
            // The second trim drops a space that the cut leaves at the end.
            if (units == NameMax) return filtered[..i].Trim();
            // A valid surrogate pair advances twice but counts once. A lone surrogate counts as
            // one unit on its own.
            if (char.IsHighSurrogate(filtered[i]) && i + 1 < filtered.Length && char.IsLowSurrogate(filtered[i + 1])) i++;
            units++;
        }
        return filtered;
    }

    /// <summary>Contour selection: an explicit <see cref="ContourCom"/>/<see cref="ContourRu"/> pin wins;
    /// auto (or any unknown stored value) = <paramref name="region"/> RU (case-insensitive) → ru, else com.</summary>
    public string ResolvedContour(string? region)
    {
        // A pin ignores the region entirely. Any other value, including one that Normalize has not
        // yet reset, falls through to the region rule.
        if (Contour is ContourCom or ContourRu) return Contour;
        // A null or empty region resolves to com.
        return string.Equals(region, "RU", StringComparison.OrdinalIgnoreCase) ? ContourRu : ContourCom;
    }
}

/// <summary>
/// The lenient settings store: <c>settings.json</c> inside the directory handed to the constructor.
/// The directory is created on first Save, never before.
/// </summary>
public sealed class PeerSettingsStore
{
    private string machineDir;
    private readonly string _path;
    private readonly object _lock = new();

    public PeerSettingsStore(string dir)
    {
        machineDir = dir;
        _path = Path.Combine(machineDir, "settings.json");
    }

    /// <summary>The directory this store reads and writes settings.json in.</summary>
    public string Directory => machineDir;

    /// <summary>Lenient load: missing file or a read/parse error → defaults; values outside the known
    /// sets fall back to own/reject/auto via <see cref="Normalize"/>.</summary>
    public PeerSettings Load()
    {
        lock (_lock)
        {
            PeerSettings s;
            try
            {
                // A file holding the JSON literal null deserializes to null and becomes defaults,
                // as a missing file does.
                s = File.Exists(_path)
                    ? JsonSerializer.Deserialize<PeerSettings>(File.ReadAllText(_path), Json) ?? new()
                    : new();
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only these three exception types become defaults. Any other failure propagates
                // to the caller.
                s = new();
            }
            // Normalize also runs on defaults, so Load always returns a LocalDeviceId. Until a
            // Save writes one, each Load of a missing or broken file mints a different id.
            return Normalize(s);
        }
    }

    /// <summary>Directory ensured, then an atomic tmp-file + <c>File.Move(overwrite)</c> — no
    /// half-written settings file across a process kill. Normalized first, so the saved file is
    /// always lenient-valid even when the in-memory object isn't.</summary>
    public void Save(PeerSettings s)
    {
        lock (_lock)
        {
            System.IO.Directory.CreateDirectory(machineDir);
            // The tmp file sits next to settings.json, so the move stays within one directory. The
            // lock keeps two Saves on this store from writing the same tmp name at once.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Normalize(s), Json));
            // With overwrite, an existing settings.json is replaced by the complete new file.
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>Removes the settings file if present.</summary>
    public void Delete()
    {
        lock (_lock)
        {
            // Deleting an absent file does nothing.
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    /// <summary>
    /// `with` builds a new record, so the caller's instance keeps its unnormalized values. Name
    /// keeps 64 chars so that 32 surrogate pairs still reach Clamp. Aliases are copied into a fresh
    /// dictionary. Distinct keeps each number at its first position, and TakeLast keeps the tail:
    /// 250 unique entries leave entries 51 to 250.
    /// </summary>
    private static PeerSettings Normalize(PeerSettings s) => s with
    {
        Visibility = s.Visibility is "all" or "own" or "off" ? s.Visibility : "own",   // default own
        Strangers = s.Strangers is "reject" or "show" ? s.Strangers : "reject",
        Contour = s.Contour is "auto" or "com" or "ru" ? s.Contour : "auto",
        Name = s.Name is { Length: > 64 } ? s.Name[..64] : s.Name ?? "",               // > NameMax; Clamp refines at read
        LocalDeviceId = !string.IsNullOrEmpty(s.LocalDeviceId) ? s.LocalDeviceId : Guid.NewGuid().ToString(), // frozen identity
        Aliases = new(s.Aliases ?? new Dictionary<string, string>(), StringComparer.Ordinal),
        Blocked = (s.Blocked ?? new List<string>()).Distinct(StringComparer.Ordinal).TakeLast(PeerSettings.BlockedMax).ToList(),
    };

    // Web defaults (camelCase names), compact output.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
