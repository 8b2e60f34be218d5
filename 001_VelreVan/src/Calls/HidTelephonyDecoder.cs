namespace VelreVan.Calls;

/// <summary>
/// Turns a HID device's input-report stream into edge-triggered headset signals — because
/// handset consumer-control reports repeat while a key is held, and only the press edges act.
/// </summary>
public sealed class HidTelephonyDecoder
{
    // Telephony usages this model understands (HID Usage Tables — Telephony Device).
    /// <summary>Telephony usage page.</summary>
    public const ushort UsagePage = 0x0B;
    /// <summary>Off-hook state (a held bit, not an edge).</summary>
    public const ushort UsageHookSwitch = 0x20;
    /// <summary>Flash: the headset's switchhook/flash key.</summary>
    public const ushort UsageFlash = 0x21;
    /// <summary>Drop: hangs up the active call / declines a ringing one.</summary>
    public const ushort UsageDrop = 0x26;
    /// <summary>Phone mute: the headset's microphone-mute key.</summary>
    public const ushort UsagePhoneMute = 0x2F;

    // LED page / indicator bits.
    /// <summary>LED usage page.</summary>
    public const ushort LedPage = 0x08;
    /// <summary>Mute LED.</summary>
    public const ushort LedMute = 0x09;
    /// <summary>Off-hook LED.</summary>
    public const ushort LedOffHook = 0x17;
    /// <summary>Ring LED.</summary>
    public const ushort LedRing = 0x18;

    /// <summary>
    /// Null until the first report or a Sync, so the first report only records the hook level and
    /// never raises an edge.
    /// </summary>
    private bool? _hook;
    /// <summary>
    /// Keys held down in the last report; a usage repeated across reports stays here and is not
    /// signalled again.
    /// </summary>
    private readonly HashSet<ushort> _pressed = new();

    /// <summary>
    /// Whether a top-level collection is a telephony phone or headset collection.
    /// </summary>
    public static bool IsTelephonyCollection(ushort usagePage, ushort usage) =>
        usagePage == UsagePage && usage is 0x01 or 0x05;

    /// <summary>
    /// Feed one report's pressed usages. The hook switch is read as an absolute off-hook
    /// <i>level</i> — a report including the usage reads off-hook, and only a change of
    /// level yields a signal. <paramref name="hasHookSwitch"/> is <c>true</c> when the
    /// device has a hook switch.
    /// </summary>
    public IReadOnlyList<HeadsetSignal> Feed(IReadOnlyCollection<ushort> pressed, bool hasHookSwitch = true)
    {
        var signals = new List<HeadsetSignal>();
        // A device without a hook switch never touches the level, so the usage being absent cannot
        // read as on-hook.
        if (hasHookSwitch)
        {
            var hook = pressed.Contains(UsageHookSwitch);
            // Only a change from a known level signals: off-hook then on-hook gives HookOnHook,
            // and a repeat of the same level gives nothing.
            if (_hook is { } was && was != hook)
                signals.Add(hook ? HeadsetSignal.HookOffHook : HeadsetSignal.HookOnHook);
            _hook = hook;
        }

        foreach (var (usage, signal) in new[]
        {
            (UsageFlash, HeadsetSignal.Toggle),
            (UsageDrop, HeadsetSignal.HangUp),
            (UsagePhoneMute, HeadsetSignal.MuteToggle),
        })
        {
            // Release clears the key, so the next report holding it counts as a new press.
            var down = pressed.Contains(usage);
            if (down && !_pressed.Contains(usage)) signals.Add(signal); // press edge only
            if (down) _pressed.Add(usage);
            else _pressed.Remove(usage);
        }

        return signals;
    }

    /// <summary>
    /// Seed the hook level (for example after reopening the device) — otherwise a
    /// still-off-hook device would replay a spurious off-hook edge on the next report.
    /// </summary>
    public void Sync(bool offHook) => _hook = offHook;
}
