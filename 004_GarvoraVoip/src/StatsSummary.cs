/*
 * Turns a getStats() JSON array into StatEntry records, then reduces them to one MediaStats
 * snapshot of an audio call. FromJson keeps every object's properties, keyed by name; Summarize
 * indexes those entries by id and follows the ids they reference to chain from RTP streams to
 * codecs, media sources, candidate pairs and candidates. Each pick has fallbacks, and every field
 * read goes through Num, Str, Bool and Int, which yield null or false for missing or mistyped
 * keys. A gap therefore leaves single fields null rather than failing the summary. Times arrive in
 * seconds and are scaled to milliseconds.
 */
namespace Garvora.Voip;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

/// <summary>A flat summary of WebRTC statistics.</summary>
public static class StatsSummary
{
    /// <summary>Parses a getStats() result into a StatEntry list.</summary>
    public static List<StatEntry> FromJson(JsonElement array)
    {
        var list = new List<StatEntry>();
        // Input that is not an array gives an empty list rather than an exception.
        if (array.ValueKind != JsonValueKind.Array) return list;

        foreach (JsonElement element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            
            var attrs = new Dictionary<string, JsonElement>();
            // Cloning lets the stored values stay usable after the document behind the input array
            // is disposed; a repeated property name keeps its last value.
            foreach (JsonProperty prop in element.EnumerateObject())
                attrs[prop.Name] = prop.Value.Clone();

            // A missing id or type becomes an empty string, so such entries still reach the list.
            string id = attrs.TryGetValue("id", out JsonElement idElement) ? idElement.ToString() : "";
            string type = attrs.TryGetValue("type", out JsonElement typeElement) ? typeElement.ToString() : "";
            
            list.Add(new StatEntry(id, type, attrs));
        }

        return list;
    }

    /// <summary>Collapses per‑subsystem snapshots into one reasonable picture of a call's health.</summary>
    public static MediaStats Summarize(IReadOnlyList<StatEntry> entries, string iceState)
    {
        var byId = new Dictionary<string, StatEntry>();
        // Entries sharing an id, including all those with an empty id, overwrite one another, and
        // the last one wins.
        foreach (StatEntry e in entries) byId[e.Id] = e;
        
        // Returns null for a null or unknown id, which lets the lookup chains below fall through
        // to their next option.
        StatEntry? Get(string? id) => id != null && byId.TryGetValue(id, out StatEntry? e) ? e : null;

        // Inbound RTP
        var inbound = entries.Where(e => e.Type == "inbound-rtp" && IsAudio(e))
            .OrderBy(e => Num(e.Attrs, "lastPacketReceivedTimestamp") ?? -1)
            .ThenBy(e => Num(e.Attrs, "packetsReceived") ?? 0);
        // Entries without lastPacketReceivedTimestamp sort as -1, ahead of any real time, with
        // packetsReceived breaking ties; the last entry is the stream heard most recently. For
        // example, a stream stamped 100 beats one with no stamp.
        StatEntry? inb = inbound.LastOrDefault();

        // Outbound RTP
        var outbounds = entries.Where(e => e.Type == "outbound-rtp" && IsAudio(e)).ToList();
        // Prefers an outbound stream that has no active flag or whose flag is JSON true, otherwise
        // takes the first outbound stream at all.
        StatEntry? outb = outbounds.FirstOrDefault(e => !e.Attrs.ContainsKey("active") || Bool(e.Attrs, "active")) 
                          ?? outbounds.FirstOrDefault();

        // Remote inbound (carries the remote RTT)
        var remotes = entries.Where(e => e.Type == "remote-inbound-rtp").ToList();
        // Matches a remote report to the chosen outbound stream by localId, then by equal ssrc;
        // with no outbound stream this stays null.
        StatEntry? rin = outb == null ? null :
            remotes.FirstOrDefault(r => Str(r.Attrs, "localId") == outb.Id)
            ?? (ulong.TryParse(Str(outb.Attrs, "ssrc"), out ulong ssrc) 
                ? remotes.FirstOrDefault(r => Num(r.Attrs, "ssrc") == ssrc) 
                : null);
        // If matching fails and there is exactly one remote report that is not video, that report
        // is used anyway, even when there is no outbound stream.
        if (rin == null && remotes.Count == 1 && IsAudio(remotes[0])) rin = remotes[0];

        // Selected pair via transport, then nominated/succeeded fallback
        string? pairId = Str(entries.FirstOrDefault(e => e.Type == "transport")?.Attrs, "selectedCandidatePairId");
        var pairs = entries.Where(e => e.Type == "candidate-pair").ToList();
        // The pair named by the transport wins; after that, nominated and succeeded, then
        // nominated only, then succeeded only.
        StatEntry? pair = Get(pairId)
            ?? pairs.FirstOrDefault(p => Bool(p.Attrs, "nominated") && Str(p.Attrs, "state") == "succeeded")
            ?? pairs.FirstOrDefault(p => Bool(p.Attrs, "nominated"))
            ?? pairs.FirstOrDefault(p => Str(p.Attrs, "state") == "succeeded");
        IReadOnlyDictionary<string, JsonElement>? local = Get(Str(pair?.Attrs, "localCandidateId"))?.Attrs;
        IReadOnlyDictionary<string, JsonElement>? remote = Get(Str(pair?.Attrs, "remoteCandidateId"))?.Attrs;

        // The inbound stream's codec takes precedence over the outbound one's.
        string? codecId = Str(inb?.Attrs, "codecId") ?? Str(outb?.Attrs, "codecId");
        string? codec = Str(Get(codecId)?.Attrs, "mimeType");

        // The remote report's RTT is preferred to the pair's; both are in seconds, so 0.045
        // becomes 45 ms below.
        double? rtt = Num(rin?.Attrs, "roundTripTime") ?? Num(pair?.Attrs, "currentRoundTripTime");

        // media-source carries the capture-device level: audioLevel alone is the mic;
        // totalAudioEnergy over the call gives a normalized mean (RMS) level.
        var sources = entries.Where(e => e.Type == "media-source" && IsAudio(e)).ToList();
        // A lone audio source is a fallback only when the outbound stream names none that
        // resolves.
        StatEntry? source = Get(Str(outb?.Attrs, "mediaSourceId")) ?? (sources.Count == 1 ? sources[0] : null);

        // The pair holds ids only; the candidates hold the endpoints and relay protocol,
        // which is what says whether media went peer-to-peer, via a server, or via TURN.
        string? selectedPair = null;
        if (pair != null)
            selectedPair = $"{CandidateText(local)} ⇄ {CandidateText(remote)}";

        // A null input propagates through each multiplication, so every missing value stays null
        // instead of turning into 0.
        return new MediaStats
        {
            Codec = codec,
            RttMs = rtt * 1000,
            JitterMs = inb?.Attrs == null ? null : Num(inb.Attrs, "jitter") * 1000,
            PacketsLost = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "packetsLost")),
            PacketsReceived = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "packetsReceived")),
            PacketsSent = Int(outb?.Attrs == null ? null : Num(outb.Attrs, "packetsSent")),
            BytesReceived = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "bytesReceived")),
            BytesSent = Int(outb?.Attrs == null ? null : Num(outb.Attrs, "bytesSent")),
            AudioLevelIn = inb?.Attrs == null ? null : Num(inb.Attrs, "audioLevel"),
            TotalAudioEnergyIn = inb?.Attrs == null ? null : Num(inb.Attrs, "totalAudioEnergy"),
            IceState = iceState,
            SelectedPair = selectedPair,
            SelectedLocalType = Str(local, "candidateType"),
            RelayProtocol = Str(local, "relayProtocol"),
            InboundSsrc = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "ssrc")),
            OutboundSsrc = Int(outb?.Attrs == null ? null : Num(outb.Attrs, "ssrc")),
            SelectedPairId = pairId ?? pair?.Id,
            SelectedRemoteType = Str(remote, "candidateType"),
            ConcealedSamples = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "concealedSamples")),
            TotalSamplesReceived = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "totalSamplesReceived")),
            FecPacketsReceived = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "fecPacketsReceived")),
            JitterBufferDelaySec = inb?.Attrs == null ? null : Num(inb.Attrs, "jitterBufferDelay"),
            JitterBufferEmittedCount = Int(inb?.Attrs == null ? null : Num(inb.Attrs, "jitterBufferEmittedCount")),
            LastPacketReceivedMs = inb?.Attrs == null ? null : Num(inb.Attrs, "lastPacketReceivedTimestamp"),
            RemoteFractionLost = rin?.Attrs == null ? null : Num(rin.Attrs, "fractionLost"),
            RemotePacketsLost = Int(rin?.Attrs == null ? null : Num(rin.Attrs, "packetsLost")),
            RemoteRttMs = rtt * 1000,
            PairRttMs = (pair != null && pair.Attrs != null) ? Num(pair.Attrs, "currentRoundTripTime") * 1000 : null,
            RemoteReports = rin?.Attrs == null ? null : Int(Num(rin.Attrs, "roundTripTimeMeasurements") ?? Num(rin.Attrs, "reportsReceived")),
            MicLevel = source?.Attrs == null ? null : Num(source.Attrs, "audioLevel"),
            MicTotalEnergy = source?.Attrs == null ? null : Num(source.Attrs, "totalAudioEnergy"),
            EchoReturnLossDb = source?.Attrs == null ? null : Num(source.Attrs, "echoReturnLoss"),
            EchoReturnLossEnhancementDb = source?.Attrs == null ? null : Num(source.Attrs, "echoReturnLossEnhancement"),
        };
    }

    internal static double? Num(IReadOnlyDictionary<string, JsonElement>? a, string k)
    {
        if (a == null || !a.TryGetValue(k, out JsonElement e)) return null;
        // Numbers and numeric strings are both accepted, with strings parsed in invariant culture,
        // so "1.5e3" reads as 1500; any other kind is null.
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String => double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null,
            _ => null
        };
    }

    internal static string? Str(IReadOnlyDictionary<string, JsonElement>? a, string k)
    {
        if (a == null || !a.TryGetValue(k, out JsonElement e)) return null;
        // Non-string values come back as their JSON text, so a numeric port 5000 reads as "5000".
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => e.ToString()
        };
    }

    /// <summary>
    /// Only a JSON true counts; "true" as a string or the number 1 gives false.
    /// </summary>
    internal static bool Bool(IReadOnlyDictionary<string, JsonElement>? a, string k) =>
        a != null && a.TryGetValue(k, out JsonElement e) && e.ValueKind == JsonValueKind.True;

    // Anything not reported as video, under either "kind" or "mediaType", counts as audio.
    internal static bool IsAudio(StatEntry e) => (Str(e.Attrs, "kind") ?? Str(e.Attrs, "mediaType")) != "video";
    /// <summary>
    /// The cast truncates toward zero, so 12.9 becomes 12.
    /// </summary>
    internal static long? Int(double? d) => d.HasValue ? (long)d.Value : null;
    /// <summary>
    /// Uses address, else ip, and puts "nil" in each missing slot; with no candidate at all the
    /// text is "nil:nil (nil)".
    /// </summary>
    internal static string CandidateText(IReadOnlyDictionary<string, JsonElement>? a) =>
        $"{Str(a, "address") ?? Str(a, "ip") ?? "nil"}:{Str(a, "port") ?? "nil"} ({Str(a, "candidateType") ?? "nil"})";
}
