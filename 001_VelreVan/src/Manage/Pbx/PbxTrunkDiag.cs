using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using static VelreVan.Api.PhoneJson;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// One finished trunk diagnostic, turned out of the JSON the Voip supervisor returns
/// for `/pbx/trunks/{id}/diag` into something the UI can show and that can be copied as a
/// plain-text report.
///
/// The JSON stays the source of truth. Nothing here invents a label or a verdict that the
/// enabled probes didn't actually produce: each finding carries either the value itself or
/// the key that produced the localised text, so when a probe is switched off its finding
/// simply isn't built — it is never shown as "that passed".
/// </summary>
public sealed class PbxTrunkDiag
{
    /// <summary>Unparsed — for a saved test report.</summary>
    private readonly JsonElement _doc;

    private PbxTrunkDiag(
        string id,
        string state,
        string startedAt,
        string? finishedAt,
        int? durationSec,
        IReadOnlyList<PbxDiagFinding> findings,
        string tone,
        JsonElement doc)
    {
        Id = id;
        State = state;
        StartedAt = startedAt;
        FinishedAt = finishedAt;
        DurationSec = durationSec;
        Findings = findings;
        Tone = tone;
        _doc = doc;
    }

    public string Id { get; }
    public string State { get; }
    public string StartedAt { get; }
    public string? FinishedAt { get; }
    public int? DurationSec { get; }
    public IReadOnlyList<PbxDiagFinding> Findings { get; }
    public string Tone { get; }
    /// <summary>
    /// Only the exact lowercase "done" counts as finished.
    /// </summary>
    public bool Done => State == "done";

    /// <summary>Masks anything that smells like a password or secret, whatever key it came
    /// under, before it is shown or copied.</summary>
    public static string Scrub(string s) => Secret.Replace(s, m => m.Groups[1].Value + "=***");

    /// <summary>
    /// The report: Markdown, so it can be copied or saved and read as it is.
    /// Every key shown is a key the test produced.
    ///
    /// The caller supplies the title and the <paramref name="trunkName"/>: this class reads
    /// no UI resource, so it stays trivial to test on its own.
    /// </summary>
    /// <param name="title">Resolved report title.</param>
    /// <param name="trunkName">The trunk's display name (the report subject).</param>
    /// <param name="noPassword">Resolved "the password is never included here" note.</param>
    /// <returns>The Markdown report body.</returns>
    public string Report(string title, string trunkName, string noPassword)
    {
        var b = new StringBuilder();
        b.Append("# ").Append(title).Append(" — ").Append(trunkName).Append("\n\n");
        b.Append('_').Append(noPassword).Append("_\n\n");

        Line(b, "Started", StartedAt);
        Line(b, "Finished", FinishedAt);
        if (DurationSec is { } dur) Line(b, "Duration", dur + " s");

        if (PhoneJson.Obj(_doc, "machine") is { } m)
        {
            b.Append("\n## PBX\n");
            Line(b, "Egress IP", PhoneJson.Str(m, "egressIp"));
            Line(b, "Advertised IP", PhoneJson.Str(m, "advertisedIp"));
            Line(b, "Hostname", PhoneJson.Str(m, "hostname"));
            Line(b, "User-Agent", PhoneJson.Str(m, "userAgent"));
            var transports = PhoneJson.Strings(m, "transports");
            Line(b, "Transports", transports is { Count: > 0 } ? string.Join(", ", transports) : null);
        }
        if (PhoneJson.Obj(_doc, "target") is { } t)
        {
            b.Append("\n## Provider\n");
            // The port is appended only when present, as "host:5060"; with neither value the empty
            // string skips the bullet.
            Line(b, "Host", string.Join(":", new[] { PhoneJson.Str(t, "host"), PhoneJson.Int(t, "port")?.ToString(CultureInfo.InvariantCulture) }.Where(x => x != null)));
            Line(b, "Transport", PhoneJson.Str(t, "transport"));
            Line(b, "Proxy", PhoneJson.Str(t, "proxy"));
            Line(b, "Login", PhoneJson.Str(t, "username"));
            Line(b, "Auth login", PhoneJson.Str(t, "authUsername"));
            Line(b, "From domain", PhoneJson.Str(t, "fromDomain"));
            Line(b, "Probed address", PhoneJson.Str(t, "ip"));
        }
        if (PhoneJson.Obj(_doc, "options") is { } o)
        {
            b.Append("\n## SIP OPTIONS\n");
            // A code with an empty reason trims to just "200"; without a code the error is shown,
            // else "—", so the section always has an Answer.
            Line(b, "Answer",
                PhoneJson.Int(o, "code") is { } c ? (c + " " + PhoneJson.Str(o, "reason")).Trim() : PhoneJson.Str(o, "error") ?? "—");
            Line(b, "Time", PhoneJson.Int(o, "ms") is { } ms ? ms + " ms" : null);
            Line(b, "Seen as", PhoneJson.Str(o, "seenAs"));
            Line(b, "Server", PhoneJson.Str(o, "server"));
            Line(b, "Call-ID", PhoneJson.Str(o, "callId"));
        }
        if (PhoneJson.Obj(_doc, "registration") is { } r)
        {
            b.Append("\n## REGISTER\n");
            Line(b, "State", PhoneJson.Str(r, "state"));
            if (PhoneJson.Obj(r, "regError") is { } re)
                Line(b, "Last error", string.Join(" · ", new[] { PhoneJson.Int(re, "code")?.ToString(CultureInfo.InvariantCulture), PhoneJson.Str(re, "kind"), PhoneJson.Str(re, "since") }.Where(x => x != null)));
        }
        if (PhoneJson.Obj(_doc, "ping") is { } p)
        {
            b.Append("\n## Ping\n");
            Line(b, "Target", PhoneJson.Str(p, "target"));
            // Always written, with missing counts as 0, e.g. "0/0 (loss 0%)".
            Line(b, "Received", $"{PhoneJson.Int(p, "received") ?? 0}/{PhoneJson.Int(p, "sent") ?? 0} (loss {PhoneJson.Int(p, "lossPct") ?? 0}%)");
            if (PhoneJson.Int(p, "avgMs") is { } avg) Line(b, "Avg", avg + " ms");
            Line(b, "Error", PhoneJson.Str(p, "error"));
        }
        if (PhoneJson.Obj(_doc, "trace") is { } tr)
        {
            // Only an explicit true reads as reached; a missing flag reports "not reached".
            b.Append("\n## Traceroute › ").Append(PhoneJson.Str(tr, "target") ?? "")
             .Append(PhoneJson.Bool(tr, "reached") == true ? " (reached)" : " (not reached)").Append('\n');
            foreach (var h in PhoneJson.Objects(tr, "hops"))
            {
                // A hop without a TTL shows 0 and one without an address shows "*".
                b.Append("- ").Append(PhoneJson.Int(h, "ttl") ?? 0).Append(' ').Append(PhoneJson.Str(h, "ip") ?? "*");
                if (PhoneJson.Int(h, "ms") is { } hm) b.Append(' ').Append(hm).Append(" ms");
                b.Append('\n');
            }
        }
        if (PhoneJson.Strings(_doc, "sipLog") is { Count: > 0 } log)
        {
            b.Append("\n## SIP log\n```\n");
            // Log lines bypass Line, so each is scrubbed here.
            foreach (var line in log) b.Append(Scrub(line)).Append('\n');
            b.Append("```\n");
        }
        return b.ToString();
    }

    /// <summary>One bullet, with the "the password is never included" discipline:
    /// only what the test produced, scrubbed for any secret it happened to echo.</summary>
    private static void Line(StringBuilder b, string k, string? v)
    {
        // Null or blank values drop the whole bullet, so absent keys leave no empty row.
        if (string.IsNullOrWhiteSpace(v)) return;
        b.Append("- ").Append(k).Append(": ").Append(Scrub(v)).Append('\n');
    }

    /// <param name="doc">The `/pbx/trunks/{id}/diag` JSON body, or
    /// <see langword="null"/> when no snapshot is available.</param>
    public static PbxTrunkDiag? Parse(JsonElement? doc)
    {
        // Returns null for a missing or non-object body, or one without an "id", so a half-formed
        // snapshot never becomes a diagnostic with an empty key.
        if (doc is not { ValueKind: JsonValueKind.Object } d || PhoneJson.Str(d, "id") is not { } id) return null;

        // A disagreement between the advertised and the egress IP is shown as an attention.
        var findings = new List<PbxDiagFinding>();
        // Any failure outranks any attention; with neither, the tone is "success" only if OPTIONS
        // got a 2xx or the trunk is registered, otherwise "neutral".
        bool fail = false, attn = false;
        var machine = PhoneJson.Obj(d, "machine");
        var advertised = machine is { } mm ? PhoneJson.Str(mm, "advertisedIp") : null;
        var egress = machine is { } me ? PhoneJson.Str(me, "egressIp") : null;
        // Needs both addresses; the egress-error finding is an else, so it never appears next to a
        // mismatch.
        if (advertised is not null && egress is not null && advertised != egress)
        {
            findings.Add(new PbxDiagFinding("ipMismatch",
                "IP: " + advertised + " ≠ " + egress, null, null));
            attn = true;
        }
        else if (machine is { } me2 && PhoneJson.Str(me2, "egressError") is not null)
        {
            findings.Add(new PbxDiagFinding("egressUnknown", "IP: ?", null, null));
            attn = true;
        }

        var dns = PhoneJson.Objects(d, "dns").ToList();
        // A name counts as failed when it carries an error or its "answers" is missing, not an
        // array, or empty.
        var failedNames = dns.Where(x => PhoneJson.Str(x, "error") is not null
            || PhoneJson.Prop(x, "answers") is not { ValueKind: JsonValueKind.Array } a
            || a.GetArrayLength() == 0).ToList();
        if (dns.Count > 0 && failedNames.Count > 0)
        {
            findings.Add(new PbxDiagFinding("dnsFailed",
                "DNS: " + string.Join(", ", failedNames.Select(x => PhoneJson.Str(x, "name") ?? "")) + " ✕",
                null, null));
            // Only a total DNS failure fails the test: 2 of 3 names failing is an attention, 3 of
            // 3 a failure.
            if (failedNames.Count == dns.Count) fail = true; else attn = true;
        }
        if (PhoneJson.Obj(d, "route") is { } route && PhoneJson.Str(route, "error") is not null)
        {
            findings.Add(new PbxDiagFinding("routeFailed", "route: ✕", null, null));
            attn = true;
        }
        if (PhoneJson.Obj(d, "tcp") is { } tcp)
        {
            // A missing "ok" counts as a failed connect; the TLS check is only reached after a
            // successful connect.
            if (PhoneJson.Bool(tcp, "ok") != true)
            {
                findings.Add(new PbxDiagFinding("tcpFailed",
                    ("TCP " + PhoneJson.Str(tcp, "addr") + ": ✕ " + PhoneJson.Str(tcp, "error")).Trim(), null, null));
                fail = true;
            }
            else if (PhoneJson.Obj(tcp, "tls") is { } tls && PhoneJson.Str(tls, "verifyError") is { } tlsErr)
            {
                findings.Add(new PbxDiagFinding("tlsVerify", "TLS: " + tlsErr, null, null));
                fail = true;
            }
        }
        if (PhoneJson.Obj(d, "ping") is { } ping)
        {
            // A missing "received" counts as 0, so no reply wins over a loss figure.
            if (PhoneJson.Str(ping, "error") is not null || (PhoneJson.Int(ping, "received") ?? 0) == 0)
            {
                findings.Add(new PbxDiagFinding("pingNoReply",
                    $"ping: 0/{PhoneJson.Int(ping, "sent") ?? 0}", null, null));
                attn = true;
            }
            else if (PhoneJson.Int(ping, "lossPct") is > 0)
            {
                // A loss of 0 or a missing loss gives no finding.
                findings.Add(new PbxDiagFinding("pingLoss", $"ping: −{PhoneJson.Int(ping, "lossPct")}%", null, null));
                attn = true;
            }
        }
        var options = PhoneJson.Obj(d, "options");
        var optionsCode = options is { } opt0 ? PhoneJson.Int(opt0, "code") : null;
        // False when OPTIONS is absent, so only a 2xx answer can lift the tone to "success".
        var optionsOk = optionsCode is >= 200 and <= 299;
        if (options is not null)
        {
            // No status code means OPTIONS went unanswered, which fails the test; a non-2xx answer
            // is only an attention.
            if (optionsCode is null)
            {
                findings.Add(new PbxDiagFinding("optionsNoAnswer", null, "pmTrkErrTimeout", null));
                fail = true;
            }
            else if (!optionsOk)
            {
                findings.Add(new PbxDiagFinding("optionsCode", null, "pmTrkErrCode", optionsCode));
                attn = true;
            }
        }
        if (PhoneJson.Obj(d, "qualify") is { } q)
        {
            var qStatus = PhoneJson.Str(q, "status") ?? "";
            // Status is compared case-insensitively; an empty status with an error shows as "✕".
            if (PhoneJson.Str(q, "error") is not null || qStatus.Equals("Unavail", StringComparison.OrdinalIgnoreCase)
                || qStatus.Equals("Unreachable", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new PbxDiagFinding("qualifyUnreachable",
                    "qualify: " + (qStatus.Length > 0 ? qStatus : "✕"), null, null));
                attn = true;
            }
        }
        var reg = PhoneJson.Obj(d, "registration");
        var regState = (reg is { } rg ? PhoneJson.Str(rg, "state") : null) ?? "";
        // A trunk whose target says `register` false is not expected to register, so
        // not being registered is its normal state.
        var target = PhoneJson.Obj(d, "target");
        // Registration is expected unless a target exists and says "register" is false; a missing
        // target still expects it.
        var regImposed = target is not { } tg || PhoneJson.Bool(tg, "register") != false;
        var regOk = regState.Equals("Registered", StringComparison.OrdinalIgnoreCase);
        if (regImposed && reg is { } r0 && !regOk)
        {
            // A regError with no code is not a challenge, so it ends up as a rejection; a state
            // like an in-progress one with no error adds nothing.
            var rob = PhoneJson.Obj(r0, "regError");
            var code = rob is { } ro ? PhoneJson.Int(ro, "code") : null;
            var challenge = code is 401 or 407;
            // A refused or ended registration, an error, a stopped binding or any error
            // code other than a challenge is one finding, with the code shown.
            if (RegFailed.IsMatch(regState) || PhoneJson.Str(r0, "error") is not null
                || (rob is { } rs && (PhoneJson.Bool(rs, "stopped") == true || !challenge)))
            {
                findings.Add(new PbxDiagFinding("regRejected", null, PbxTrunkModel.RefusalKey(code, rob is { } roe ? PhoneJson.Str(roe, "kind") : null), code));
                fail = true;
            }
            // A bare 401/407 challenge is only an attention.
            else if (challenge)
            {
                findings.Add(new PbxDiagFinding("regChallenge", null, "pmTrkErrAuth", code));
                attn = true;
            }
        }
        if (PhoneJson.Obj(d, "trace") is { } trace && PhoneJson.Bool(trace, "reached") != true)
        {
            findings.Add(new PbxDiagFinding("traceNotReached", "traceroute: ✕", null, null));
            attn = true;
        }

        // With nothing against it, an answered OPTIONS or a registration is a pass.
        var tone = fail ? "danger" : attn ? "warning" : optionsOk || regOk ? "success" : "neutral";
        // Rounds to the nearest second: 1499 ms gives 1 s, 1500 ms gives 2 s; a missing or
        // non-positive duration gives null. The element is cloned so it outlives the JsonDocument
        // it came from.
        var dur = PhoneJson.Long(d, "durationMs");
        return new PbxTrunkDiag(
            id,
            PhoneJson.Str(d, "state") ?? "",
            PhoneJson.Str(d, "startedAt")!,
            PhoneJson.Str(d, "finishedAt"),
            dur > 0 ? (int)((dur.Value + 500) / 1000) : null,
            findings,
            tone,
            d.Clone());
    }

    /// <summary>The states the REGISTER probe produces when the registrar refused or the
    /// binding ended.</summary>
    private static readonly Regex RegFailed = new("^(Rejected|No Auth|Stopped|Unregistered)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A secret that came out of a test and is about to be shown or become part of
    /// a copied bug report — an authentication REALM is not one, it is what the user has to
    /// enter.</summary>
    private static readonly Regex Secret = new("(?i)(password|secret|passwd)\\s*[=:]\\s*\\S+",
        RegexOptions.CultureInvariant);
}
