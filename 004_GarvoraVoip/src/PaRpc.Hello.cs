using System.Text.Json.Nodes;

namespace Garvora.Voip;

public sealed partial class PaRpc
{
    /// <summary>The hello answer: a refusal goes to discovery; an accept makes the PBX a PA with the
    /// features, session and lease it announced, takes its clock, looks up parked mutations by id and
    /// renews the watch.</summary>
    private void OnHelloRes(Pending p, bool ok, JsonObject? data, JsonObject? err)
    {
        // The entry is removed before either branch, so neither a refusal nor an accept leaves it
        // pending.
        _pending.Remove(p.Id);
        if (!ok)
        {
            // Discovery is told whether this answered a refresh or a first hello, with the error
            // code normalized.
            HelloVerdict(p, new PaDiscovery.Input.Err(p.Refresh ? PaDiscovery.Of.Refresh : PaDiscovery.Of.Hello,
                PaWire.NormalizeErr(PaWire.Str(err, "code")), _loop.NowMs()));
            return;
        }
        Discover(new PaDiscovery.Input.Ok());
        CancelHelloRetry();
        // Skew is server time minus local wall time: server 10 000 ms against local 9 700 ms
        // stores +300. A missing or unparsable "now" keeps the previous skew.
        if (TransportManifests.ParseTime(PaWire.Str(data, "now")) is { } serverNow)
            Volatile.Write(ref _serverSkewMs, serverNow.ToUnixTimeMilliseconds() - _loop.WallMs());
        var deadlines = new Dictionary<string, string>(StringComparer.Ordinal);
        // Deadline entries whose value is not a string are dropped, not stored as null.
        if (data?["deadlines"] is JsonObject dl)
            foreach (var (k, v) in dl)
                if (PaWire.Str(v) is { } s) deadlines[k] = s;
        // With no features array the set is empty. requestBytes defaults to 768, and Reason is
        // cleared because this is a successful check.
        SetCaps(_caps with
        {
            State = PaCapabilities.Kind.Pa,
            Features = data?["features"] is JsonArray fa
                ? fa.Select(PaWire.Str).OfType<string>().ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal),
            Session = PaWire.Str(data, "session"),
            Epoch = PaWire.Str(data, "epoch"),
            MachineEpoch = PaWire.Str(data, "machineEpoch"),
            AuthzRev = PaWire.Str(data, "authzRev"),
            AppliedConfigRev = PaWire.Str(data, "appliedConfigRev"),
            Deadlines = deadlines,
            RequestBytes = (int?)PaJson.Long(data?["requestBytes"]) ?? 768,
            SipWatchers = (int?)PaJson.Long(data?["sipWatchers"]),
            Reason = "",
            CheckedAtMs = _loop.NowMs(),
        });
        // ToList snapshots the parked entries, so _pending can change while SendOpGet runs without
        // breaking the loop.
        foreach (var parked in _pending.Values.Where(x => x.Parked).ToList()) SendOpGet(parked);
        SyncWatch(true);
    }
}
