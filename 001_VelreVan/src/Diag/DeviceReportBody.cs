using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Diag;

/// <summary>
/// 05/17#2 — s106_device_report gövdesi. Gövde DEĞİŞTİYSE
/// libs/s106_device_report.php::$KNOWN da güncel olsun.
/// </summary>
public static class DeviceReportBody
{
    public const int Version = 1;

    // 05/17#2 — trigger
    public const string TriggerLaunch = "launch";         // açılış
    public const string TriggerForeground = "foreground";   // ön plana gelme
    public const string TriggerChange = "change";           // ad/hesap/ağ değişimi
    public const string TriggerRegError = "reg_error";      // registration failed
    public const string TriggerCheck = "check";             // kullanıcının elle tetiklediği çalıştırma
    public const string TriggerPeriodic = "periodic";         // periyodik arka plan yoklaması
    public const string TriggerRemote = "remote";           // API'den istenen uzaktan ölçüm
    public const string TriggerSupport = "support";         // destek raporu

    /// <summary>
    /// Son run'ın ağ detayı (<c>NetworkExtraJson</c>) bu pencereden eskiyse rapora eklenmez (30 dk).
    /// </summary>
    public const long RunNetworkFreshMs = 1_800_000;

    // str(s,64) — appStatus detayı + lastSipReason
    private const int MaxStr = 64;

    /// <summary>
    /// 05/17#2 — rapor gövdesini kurar. `os`+`permissions.mic`+`network` yalnızca `pc` verilirse;
    /// `network` içine son run'ın ağ detayı yalnızca run taze ise (<see cref="RunNetworkFreshMs"/>) eklenir.
    /// </summary>
    /// <param name="answer">yanıt ölçüm özeti (rapor `answer`); boşsa eklenmez.</param>
    /// <param name="echoLoop">yankı döngüsü ölçüm özeti (rapor `echoLoop`); boşsa eklenmez.</param>
    public static JsonObject Build(
        ReportScope scope,
        string trigger,
        long atMs,
        (string Version, string Build) app,
        PcFacts? pc,
        EngineFacts? engine,
        PhoneCheckRun? run,
        PhoneCheckRun? lastRun = null,
        string? requestId = null,
        SupportRef? support = null,
        JsonObject? transport = null,
        JsonObject? echoLoop = null,
        JsonObject? answer = null)
    {
        // With no separate lastRun, the current run supplies the network detail and its finish
        // time sets freshness.
        lastRun ??= run;

        var reg = new JsonObject
        {
            ["locationId"] = scope.LocationId, ["ownerId"] = scope.OwnerId, ["deviceId"] = scope.DeviceId,
            ["v"] = Version, ["trigger"] = trigger, ["at"] = PhoneCheckRun.Iso(atMs),
            ["app"] = new JsonObject { ["version"] = Cut(app.Version), ["build"] = Cut(app.Build) },
        };
        if (requestId is not null) { reg["requestId"] = requestId; }

        if (pc is not null)
        {
            var os = new JsonObject { ["platform"] = "windows" };
            // The OS version is capped at 32 chars, tighter than the 64-char Cut used for app
            // fields.
            if (pc.OsVersion is string ov && ov.Length > 0) { os["version"] = ov.Length > 32 ? ov[..32] : ov; }
            reg["os"] = os;

            if (pc.Mic is { } mic) { reg["permissions"] = new JsonObject { ["mic"] = mic }; }

            // network: tip + vpn/metered; son run'ın ağ detayı yalnızca run taze ise eklenir.
            var net = new JsonObject();
            if (pc.NetworkType is { } nt) { net["type"] = nt; }
            if (pc.Vpn is { } vpn) { net["vpn"] = vpn; }
            if (pc.Metered is { } met) { net["metered"] = met; }
            if (lastRun is not null)
            {
                // Worked example: atMs 10,000,000 and FinishedAtMs 8,500,000 give an age of
                // 1,500,000, which is within 1,800,000, so the detail is added. A negative age,
                // from a run stamped after the report, is skipped.
                var age = atMs - lastRun.FinishedAtMs;
                if (age >= 0 && age <= RunNetworkFreshMs)
                {
                    // Run keys overwrite type/vpn/metered of the same name. DeepClone is needed
                    // because a JsonNode can have only one parent, and attaching nodes that
                    // already belong to another object throws.
                    foreach (var (k, v) in lastRun.NetworkExtraJson()) { net[k] = v?.DeepClone(); }
                }
            }
            // An empty network object is not sent, so a missing key means no facts.
            if (net.Count > 0) { reg["network"] = net; }
        }

        if (engine is not null) { reg["engine"] = engine.ToJson(); }
        // Empty objects are omitted. The clones leave the caller's nodes unparented so they can be
        // reused.
        if (transport is not null && transport.Count > 0) { reg["transport"] = transport.DeepClone(); }
        // checks follows run, not lastRun. IsPlain treats its presence as a non-bare report.
        if (run is not null) { reg["checks"] = run.ChecksJson(); }
        if (echoLoop is not null && echoLoop.Count > 0) { reg["echoLoop"] = echoLoop.DeepClone(); }
        if (answer is not null && answer.Count > 0) { reg["answer"] = answer.DeepClone(); }

        if (support is not null)
        {
            var sr = new JsonObject { ["diagId"] = support.DiagId, ["at"] = PhoneCheckRun.Iso(support.AtMs) };
            if (support.Kind is not null) { sr["kind"] = support.Kind; }
            reg["supportReport"] = sr;
        }
        return reg;
    }

    /// <summary>
    /// UA kayıt durumunu rapor `engine.state` değerine eşler; hesap kapalıysa `disabled`,
    /// çevrimdışıysa (kayıtlı/kayıt oluyor değilse) `offline`, aksi halde `failed` ya da `idle`.
    /// </summary>
    public static string EngineState(SipUaRegistrationState? state, bool accountEnabled, bool online) =>
        !accountEnabled ? "disabled"
            : state == SipUaRegistrationState.Registered ? "registered"
            : state == SipUaRegistrationState.Registering ? "registering"
            : !online ? "offline"
            : state == SipUaRegistrationState.Failed ? "failed"
            : "idle";

    /// <summary>
    /// SIP transport: udp | tcp | tls (kırpılıp küçük harfe çevrilir). Başka değer → null.
    /// </summary>
    public static string? Transport(string? raw) =>
        raw?.Trim().ToLowerInvariant() is "udp" or "tcp" or "tls" ? raw.Trim().ToLowerInvariant() : null;

    /// <summary>lastSipReason scrub+truncate (<see cref="DiagScrubber"/> + str(s,64)). Eksik → null.</summary>
    public static string? Reason(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Cut(DiagScrubber.Scrub(raw.Trim()));

    /// <summary>Bare rapor (checks/requestId/supportReport yok).</summary>
    public static bool IsPlain(JsonObject body) =>
        !body.ContainsKey("checks") && !body.ContainsKey("requestId")
        && !body.ContainsKey("supportReport");

    /// <summary>
    /// Strings of 64 chars or fewer pass through unchanged. Longer ones keep their first 64.
    /// </summary>
    private static string Cut(string s) => s.Length <= MaxStr ? s : s[..MaxStr];
}
