using System.IO;
using HidSharp;
using HidSharp.Reports;
using VelreVan.Calls;

namespace VelreVan.Platform.Headset;

/// <summary>
/// HID telephony headsets (HidSharp): the key presses of each telephony collection become headset
/// signals through <see cref="HidTelephonyDecoder"/>, and the call state lights its off-hook, ring
/// and mute LEDs.
/// </summary>
internal sealed class HidTelephony : IDisposable
{
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly Dictionary<string, Open> _open = new(StringComparer.OrdinalIgnoreCase);
    private HeadsetLeds _leds = new(false, false, false);

    private sealed record Open(HidDevice Device, HidStream Stream, ReportDescriptor Descriptor, string Name,
        HidTelephonyDecoder Decoder, bool HasHookSwitch);

    public HidTelephony(Action<string> log) => _log = log;

    /// <summary>A signal and the name of the device it came from; raised on the reading thread.</summary>
    public event Action<HeadsetSignal, string>? Signal;

    /// <summary>
    /// Packs the usage page into the high 16 bits and the id into the low 16, as HidSharp reports
    /// usages. For example, page 0x0001 with id 0x0002 gives 0x00010002.
    /// </summary>
    private static uint Usage(ushort page, ushort id) => (uint)page << 16 | id;

    /// <summary>Opens the telephony devices that came since the last pass and forgets the ones that left.</summary>
    public void Rescan()
    {
        // Collects every telephony device listed in this pass. Devices in _open but missing from
        // this set are closed at the end.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in DeviceList.Local.GetHidDevices())
        {
            try
            {
                var descriptor = device.GetReportDescriptor();
                var usages = descriptor.DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToList();
                if (!usages.Any(u => HidTelephonyDecoder.IsTelephonyCollection((ushort)(u >> 16), (ushort)u))) continue;
                // The path is marked present before the already-open check, so a device that stays
                // attached is not closed by the sweep below.
                present.Add(device.DevicePath);
                // A device already open keeps its existing stream and reading thread.
                lock (_lock) if (_open.ContainsKey(device.DevicePath)) continue;
                if (!device.TryOpen(out HidStream stream)) continue;
                stream.ReadTimeout = Timeout.Infinite;
                // Records whether any input report carries the hook switch usage. The decoder is
                // told this on every report.
                var hook = descriptor.InputReports.SelectMany(r => r.DataItems)
                    .Any(d => d.Usages.GetAllValues().Contains(Usage(HidTelephonyDecoder.UsagePage, HidTelephonyDecoder.UsageHookSwitch)));
                var open = new Open(device, stream, descriptor, device.GetProductName(), new HidTelephonyDecoder(), hook);
                lock (_lock) _open[device.DevicePath] = open;
                _log("HID: " + open.Name);
                new Thread(() => Read(open)) { IsBackground = true, Name = "hid-telephony" }.Start();
                // A newly opened device shows the current LEDs at once, rather than waiting for
                // the next Apply.
                Write(open, _leds);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
            {
                // A device that can't be read is passed over until the next pass.
            }
        }
        // Closes and forgets devices that were not listed in this pass.
        lock (_lock)
            foreach (var gone in _open.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _open[gone].Stream.Dispose();
                _open.Remove(gone);
            }
    }

    /// <summary>Lights the LEDs of every open device.</summary>
    public void Apply(HeadsetLeds leds)
    {
        List<Open> open;
        // Stores the LEDs for devices opened later, and copies the device list, so slow writes
        // happen outside the lock.
        lock (_lock) { _leds = leds; open = _open.Values.ToList(); }
        foreach (var o in open) Write(o, leds);
    }

    private void Read(Open open)
    {
        var receiver = open.Descriptor.CreateHidDeviceInputReceiver();
        var parsers = open.Descriptor.DeviceItems.Select(i => i.CreateDeviceItemInputParser()).ToList();
        var buffer = new byte[open.Device.GetMaxInputReportLength()];
        receiver.Start(open.Stream);
        while (receiver.IsRunning)
        {
            // The one-second wait makes IsRunning get checked again even when no reports arrive.
            if (!receiver.WaitHandle.WaitOne(1000)) continue;
            while (receiver.TryRead(buffer, 0, out Report report))
            {
                // Holds the telephony-page usages whose value is nonzero in this report. The
                // decoder gets this full set for every report.
                var pressed = new HashSet<ushort>();
                foreach (var parser in parsers)
                {
                    if (!parser.TryParseReport(buffer, 0, report)) continue;
                    for (var i = 0; i < parser.ValueCount; i++)
                    {
                        var value = parser.GetValue(i);
                        if (value.GetLogicalValue() == 0) continue;
                        foreach (var u in value.Usages)
                            if (u >> 16 == HidTelephonyDecoder.UsagePage) pressed.Add((ushort)u);
                    }
                }
                foreach (var s in open.Decoder.Feed(pressed, open.HasHookSwitch)) Signal?.Invoke(s, open.Name);
            }
        }
        // Removes the entry only if it is still this one, since a rescan may have stored a newer
        // Open under the same path.
        lock (_lock)
            if (_open.TryGetValue(open.Device.DevicePath, out var o) && o == open) _open.Remove(open.Device.DevicePath);
    }

    private static void Write(Open open, HeadsetLeds leds)
    {
        var on = new Dictionary<uint, bool>
        {
            [Usage(HidTelephonyDecoder.LedPage, HidTelephonyDecoder.LedOffHook)] = leds.OffHook,
            [Usage(HidTelephonyDecoder.LedPage, HidTelephonyDecoder.LedRing)] = leds.Ring,
            [Usage(HidTelephonyDecoder.LedPage, HidTelephonyDecoder.LedMute)] = leds.Mute,
        };
        foreach (var report in open.Descriptor.OutputReports)
        {
            // Output reports that carry none of the three LED usages are not written.
            if (!report.DataItems.Any(d => d.Usages.GetAllValues().Any(on.ContainsKey))) continue;
            var bytes = report.Write((buffer, bitOffset, item, _) =>
            {
                var usages = item.Usages.GetAllValues().ToList();
                // Stops at whichever is shorter, the element count or the usage list.
                for (var i = 0; i < item.ElementCount && i < usages.Count; i++)
                    if (on.TryGetValue(usages[i], out var lit))
                        item.WriteLogical(buffer, bitOffset, i, lit ? 1 : 0);
            });
            // A failed write is dropped, because the device may have gone between the scan and the
            // write.
            try { open.Stream.Write(bytes); }
            catch (Exception e) when (e is IOException or TimeoutException or ObjectDisposedException) { }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var o in _open.Values) o.Stream.Dispose();
            _open.Clear();
        }
    }
}
