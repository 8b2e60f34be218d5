using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelreVan.Api;
using static VelreVan.Manage.Pbx.PbxWizard;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// The state of the PBX setup wizard's steps as the server reports it.
/// </summary>
/// <param name="ConfigRevision">The optimistic-lock token of the configuration; <c>null</c> when the server sends none.</param>
/// <param name="CanWrite">The signed-in user may configure this business.</param>
/// <param name="IsOwner">The signed-in user owns this business.</param>
/// <param name="Why">Feature flag → why it cannot be configured yet; a missing key means it can be configured.</param>
/// <param name="Timezone">The business's time zone (IANA, e.g. `Europe/Copenhagen`); <c>null</c> = not set yet.</param>
/// <param name="Hours">The hours step — the draft windows, the schedule and the preview of the company switch.</param>
/// <param name="Voicemail">The voice-mail step — the box, the group voice mail, the draft settings and the prompt-length choices.</param>
/// <param name="TestNumbers">The test step — the numbers that may be rung by a test call, with their labels.</param>
/// <param name="TestTrunkId">The test step — the trunk a test call uses; <c>null</c> when there is none.</param>
public sealed record PbxWizSteps(
    long? ConfigRevision,
    bool CanWrite,
    bool IsOwner,
    IReadOnlyDictionary<string, string> Why,
    string? Timezone,
    PbxWizHoursView Hours,
    PbxWizVmView Voicemail,
    IReadOnlyList<PbxWizTestNumber> TestNumbers,
    string? TestTrunkId)
{
    /// <summary>Parses the `steps` answer.
    /// Missing windows and prompt-length choices become visible defaults,
    /// so the page never has to guess a value.</summary>
    public static PbxWizSteps Parse(JsonElement v)
    {
        // Every section may be absent, so each read checks HasValue first and falls back to a
        // default.
        JsonElement? hours = PhoneJson.Obj(v, "hours");
        JsonElement? hoursDraft = hours.HasValue ? PhoneJson.Obj(hours.GetValueOrDefault(), "draft") : null;
        List<PbxWizWindow> windows = hoursDraft.HasValue
            ? PhoneJson.Objects(hoursDraft.GetValueOrDefault(), "windows").Select(WindowOf).OfType<PbxWizWindow>().ToList()
            : new List<PbxWizWindow>();
        JsonElement? preview = hours.HasValue ? PhoneJson.Obj(hours.GetValueOrDefault(), "preview") : null;
        PbxWizHoursDraft hoursDraftView = new(
            hoursDraft.HasValue && PhoneJson.Bool(hoursDraft.GetValueOrDefault(), "alwaysOpen").GetValueOrDefault(),
            windows.Count > 0 ? windows : new List<PbxWizWindow> { PbxWizWindow.Standard },
            OffOf(hoursDraft.HasValue ? PhoneJson.Str(hoursDraft.GetValueOrDefault(), "offHours") : null).GetValueOrDefault());
        // An empty or missing schedule reads as "none".
        string schedule = NonEmpty(hours.HasValue ? PhoneJson.Str(hours.GetValueOrDefault(), "schedule") : null) ?? "none";
        bool canKeep = hours.HasValue && PhoneJson.Bool(hours.GetValueOrDefault(), "canKeep") == true;
        // A missing maxWindows becomes 4, and anything below 1 is raised to 1, so the limit can
        // always hold the one window the draft keeps. For example, a sent 0 or -2 becomes 1.
        int maxWindows = Math.Max(1, hours.HasValue ? PhoneJson.Int(hours.GetValueOrDefault(), "maxWindows") ?? 4 : 4);
        string? problem = NonEmpty(hours.HasValue ? PhoneJson.Str(hours.GetValueOrDefault(), "problem") : null);
        // openNow stays null without a preview, keeping "unknown" apart from "closed".
        bool? openNow = preview.HasValue ? PhoneJson.Bool(preview.GetValueOrDefault(), "openNow") : null;
        string? switchAt = NonEmpty(preview.HasValue ? PhoneJson.Str(preview.GetValueOrDefault(), "switchAt") : null);
        PbxWizHoursView hoursView = new(hoursDraftView, schedule, canKeep, maxWindows, problem, openNow, switchAt);

        JsonElement? voicemail = PhoneJson.Obj(v, "voicemail");
        JsonElement? vmDraft = voicemail.HasValue ? PhoneJson.Obj(voicemail.GetValueOrDefault(), "draft") : null;
        JsonElement? choices = voicemail.HasValue ? PhoneJson.Prop(voicemail.GetValueOrDefault(), "maxSecChoices") : null;
        // Only array entries that are numbers fitting in an int are kept, and the rest are skipped
        // silently. For example, [30, "x", 1.5, 90] gives [30, 90].
        List<int> maxSecChoices = choices.HasValue && choices.GetValueOrDefault().ValueKind == JsonValueKind.Array
            ? choices.GetValueOrDefault().EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _)).Select(e => e.GetInt32()).ToList()
            : new List<int>();
        bool supported = voicemail.HasValue && PhoneJson.Bool(voicemail.GetValueOrDefault(), "supported") == true;
        string? box = NonEmpty(voicemail.HasValue ? PhoneJson.Str(voicemail.GetValueOrDefault(), "box") : null);
        string? groupName = NonEmpty(voicemail.HasValue ? PhoneJson.Str(voicemail.GetValueOrDefault(), "groupName") : null);
        bool vaEnabled = voicemail.HasValue && PhoneJson.Bool(voicemail.GetValueOrDefault(), "enabled") == true;
        string vaGreeting = NonEmpty(voicemail.HasValue ? PhoneJson.Str(voicemail.GetValueOrDefault(), "greeting") : null) ?? "standard";
        // A missing draft falls back to 60 seconds, and OffOf or GreetingOf results of null fall
        // back to their type's default.
        PbxWizVmDraft vaDraft = new(
            OffOf(vmDraft.HasValue ? PhoneJson.Str(vmDraft.GetValueOrDefault(), "overflow") : null).GetValueOrDefault(),
            vmDraft.HasValue ? PhoneJson.Int(vmDraft.GetValueOrDefault(), "maxSec") ?? 60 : 60,
            GreetingOf(vmDraft.HasValue ? PhoneJson.Str(vmDraft.GetValueOrDefault(), "greeting") : null).GetValueOrDefault());
        bool groupOverflow = voicemail.HasValue && PhoneJson.Bool(voicemail.GetValueOrDefault(), "groupOverflow") == true;
        // If no usable choice survives, 30, 60 and 120 are offered, so the choice list is never
        // empty.
        List<int> effectiveChoices = maxSecChoices.Count > 0 ? maxSecChoices : new List<int> { 30, 60, 120 };
        string? vaProblem = NonEmpty(voicemail.HasValue ? PhoneJson.Str(voicemail.GetValueOrDefault(), "problem") : null);
        PbxWizVmView vmView = new(supported, box, groupName, vaEnabled, vaGreeting, vaDraft,
            groupOverflow, effectiveChoices, vaProblem);

        JsonElement? testCall = PhoneJson.Obj(v, "testCall");
        List<PbxWizTestNumber> numbers = testCall.HasValue
            ? PhoneJson.Objects(testCall.GetValueOrDefault(), "numbers").Select(n =>
            {
                string? lineId = PhoneJson.Str(n, "lineId");
                string? number = PhoneJson.Str(n, "number");
                // Entries without a lineId or number, or with an empty one, are dropped. The label
                // stays optional and may be null.
                return lineId is null || lineId.Length == 0 || number is null || number.Length == 0 ? null
                    : new PbxWizTestNumber(lineId, number, NonEmpty(PhoneJson.Str(n, "label")));
            }).OfType<PbxWizTestNumber>().ToList()
            : new List<PbxWizTestNumber>();
        // A missing or non-boolean canWrite or isOwner counts as false, so rights are granted only
        // when the server says true.
        return new PbxWizSteps(
            PhoneJson.Long(v, "configRevision"),
            PhoneJson.Bool(v, "canWrite") == true,
            PhoneJson.Bool(v, "isOwner") == true,
            StringsOf(PhoneJson.Obj(v, "why")),
            NonEmpty(PhoneJson.Str(v, "timezone")),
            hoursView,
            vmView,
            numbers,
            NonEmpty(testCall.HasValue ? PhoneJson.Str(testCall.GetValueOrDefault(), "trunkId") : null));
    }
}
