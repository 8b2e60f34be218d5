using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Tasks;

/// <summary>Notification settings of the callback tasks, read from the "tasks" object of a policy: playing the
/// sound, the gap between sounds and the snooze time, in minutes.</summary>
public sealed record PhoneTaskPolicy(bool Sound = true, int SoundGapMin = 2, int SnoozeMin = 10) {
    public static readonly PhoneTaskPolicy Default = new();

    /// <summary>Reads the policy; missing values fall back to the defaults and the numbers are clamped.</summary>
    public static PhoneTaskPolicy Of(JsonElement? policy) {
        // A null policy, or one without a "tasks" object, returns the shared Default instance.
        if (policy is not { } p || PhoneJson.Obj(p, "tasks") is not { } t) return Default;
        // Sound stays on unless the policy gives a value for "sound".
        bool sound = PhoneJson.Bool(t, "sound") ?? true;
        // The gap may be 0 but never above 60. For example, 90 becomes 60 and -5 becomes 0.
        int gap = Math.Clamp(PhoneJson.Int(t, "soundGapMin") ?? Default.SoundGapMin, 0, 60);
        // Snooze is kept between 1 and 240 minutes, so it is never zero. For example, 0 becomes 1
        // and 500 becomes 240.
        int snooze = Math.Clamp(PhoneJson.Int(t, "snoozeMin") ?? Default.SnoozeMin, 1, 240);
        return new PhoneTaskPolicy(sound, gap, snooze);
    }
}
