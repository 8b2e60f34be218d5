// Interpretation of a platform audio-device enumeration (SIP). The audio
// path is verified without a call, so only what the platform
// reports can be judged: the routes on which incoming calls are heard
// (excluding the "default"/"communications" aliases) are listed, and a
// connected Bluetooth or wired headset is noted. The result is OK either
// way. On Android this is the audio state at the moment of the check, when a
// Bluetooth device is typically not yet connected; the observed device names
// are shown.
using VelreVan.Check;
using VelreVan.UiModel;
using static VelreVan.Check.CheckText;

namespace VelreVan.Check;
public static class AudioVerdict
{
    public static CheckResult Of(
        IReadOnlyList<(string Id, string Label)> outputs,
        string? selectedId)
    {
        // The "default" and "communications" entries are aliases for another route, so keeping
        // them would list one device twice.
        var real = outputs
            .Where(o => o.Id != "default" && o.Id != "communications")
            .ToList();
        // Reorder so that the currently selected output stands at the head.
        if (!string.IsNullOrEmpty(selectedId))
        {
            var i = real.FindIndex(o => o.Id == selectedId);
            // Index 0 needs no move, and -1 means the selected id is not among the real outputs,
            // so the order stays as enumerated.
            if (i > 0)
            {
                var chosen = real[i];
                real.RemoveAt(i);
                real.Insert(0, chosen);
            }
        }
        // Empty labels are dropped and duplicates removed after reordering, so the selected
        // device's label still comes first.
        var labels = real.Select(o => o.Label)
            .Where(l => l.Length > 0)
            .Distinct()
            .ToList();
        var list = labels.Count > 0 ? string.Join(", ", labels) : null;

        var bt = labels.Any(l => l.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
            || l.Contains("Hands-Free", StringComparison.OrdinalIgnoreCase));
        // Bluetooth takes precedence: a wired headset is only noted when no Bluetooth label
        // matched, so at most one headset text is added.
        var wired = !bt && labels.Any(l =>
            l.Contains("Headset", StringComparison.OrdinalIgnoreCase)
            || l.Contains("Headphone", StringComparison.OrdinalIgnoreCase)
            || l.Contains("USB", StringComparison.OrdinalIgnoreCase));

        var texts = new List<CheckText>
        {
            list is null
                ? CheckText.Of("SipChkAudioDetail",
                      ("list", CheckText.Of("SipChkAudioNone")))
                : CheckText.Of("SipChkAudioDetail", ("list", list)),
        };
        if (bt)
            texts.Add(CheckText.Of("SipChkAudioBtConnected"));
        else if (wired)
            texts.Add(CheckText.Of("SipChkAudioWiredConnected"));

        // Status is always Ok; the list is informational, and "none" is the plain summary when no
        // labelled output remains.
        return new CheckResult(
            PhoneCheckStep.Audio,
            CheckStatus.Ok,
            list ?? "none",
            Array.Empty<string>())
        { Texts = texts, Separator = " " };
    }
}
