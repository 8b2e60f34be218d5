using VelreVan.Api;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelreVan.Manage.Pbx;

public static class PbxTrunkModel
{
	public const int RegHistoryRows = 30;

	/// <summary>
	/// A disabled trunk wins over every observation. A registering trunk with no machine item or no
	/// registered flag counts as not checked. An IP-access trunk is Ok unless outbound calls are
	/// being refused.
	/// </summary>
	public static PbxTrunkStatus Status(PbxTrunk t, PbxTrunkItem? item) => !t.Enabled ? new("pmTrkSwitchedOff", PbxLevel.Unknown, null, null, false, true)
		: t.Register ? item?.Registered is null ? new("pmTrkNotChecked", PbxLevel.Unknown)
			: item.Registered.Value ? new("pmTrkRegistered", item.OutboundRefusing ? PbxLevel.Warn : PbxLevel.Ok)
			: new("pmRefusedReason", PbxLevel.Error, RefusalKey(item.RegErrorCode, item.RegErrorKind), item.RegErrorCode,
				string.Equals(item.State, "Stopped", StringComparison.OrdinalIgnoreCase))
		: new PbxTrunkStatus("pmTrkIpAccess",
			item?.OutboundRefusing == true ? PbxLevel.Warn : PbxLevel.Ok);

	// The supplier refused us — tell the reason, not merely “error”.
	public static string RefusalKey(int? code, string? kind) =>
		kind == "auth" || code is 401 or 407 ? "pmTrkErrAuth"
		: kind == "forbidden" || code == 403 ? "pmTrkErrForbidden"
		: kind is "notfound" or "not_found" || code == 404 ? "pmTrkErrNotFound"
		: kind == "timeout" || code == 408 ? "pmTrkErrTimeout"
		: kind == "temporary" || code >= 500 ? "pmTrkErrTemporary"
		: code is null ? "pmTrkErrTimeout"
		: "pmTrkErrCode";

	/// <summary>
	/// The refusal text is built first with its code, then passed into the status text as its
	/// reason.
	/// </summary>
	public static string StatusText(PbxTrunkStatus s, PbxText t) => s.ReasonKey is { } r
		? t(s.Key, ("reason", t(r, ("code", s.Code))))
		: t(s.Key);

	public static IReadOnlyList<PbxTrunkRow> Rows(PbxTrunkCanon canon, PbxOverview overview)
	{
		var items = PbxTrunkItem.Of(overview);
		// A trunk missing from the overview gets a null item, so a registering trunk shows as not
		// checked.
		return [.. canon.Trunks.Select(t => new PbxTrunkRow(t, Status(t, items.GetValueOrDefault(t.Id)), canon.LinesOf(t.Id).Count))];
	}

	// Status, the numbers it feeds, and capacity on one quiet line.
	public static string RowText(PbxTrunkRow r, PbxText t)
	{
		var parts = new List<string>
		{
			StatusText(r.Status, t),
			t("pmCountNumbers", ("n", r.Numbers)),
		};
		if (r.Trunk.MaxCalls is { } max) parts.Add(t("pmTrkFMaxCalls") + ": " + max);
		return string.Join(" · ", parts);
	}

	// The real consequences to warn with, read from the model (never assumed):
	// the numbers that rested on it, and whether it is the last trunk on which
	// dialling out would keep working at all.
	public static PbxTrunkDeleteEffects DeleteEffects(PbxTrunkCanon canon, string trunkId)
	{
		// The label is shown before the number when there is one. Otherwise the row is the bare
		// number.
		var lines = canon.LinesOf(trunkId).Select(l => l.Label is { } name ? name + " · " + l.Number : l.Number).ToList();
		// No other enabled trunk remains besides this one.
		var lastOutbound = canon.Trunks.Count(t => t.Enabled) <= 1 && (canon.Trunk(trunkId)?.Enabled ?? false);
		return new(lines, lastOutbound);
	}

	public static IReadOnlyList<PbxUsageLine> UsageLines(PbxManageException e)
	{
		var lines = new List<PbxUsageLine>();
		// Rule use is named per rule, connection use per connection, and all
		// other use shares one fallback row.
		var nameless = false;
		foreach (var u in e.UsedIn)
		{
			// A use with no kind is not a rule use.
			if ((PhoneJson.Str(u, "kind") ?? "") == "routingRule")
			{
				var name = PhoneJson.Str(u, "ruleName") ?? PhoneJson.Str(u, "ruleId") ?? "";
				lines.Add(new(PhoneJson.Str(u, "effect") == "conditionLost" ? "pmDelTrunkRuleNoCond" : "pmDelTrunkRuleOff",
					new Dictionary<string, string> { ["name"] = name }, null));
				continue;
			}
			// A row naming the connection that holds the trunk, carrying its
			// operator so it can be acted on from here.
			if (e.Code == "trunk_in_use_connection" || PhoneJson.Str(u, "connectionId") != null)
			{
				// Display name, or name, joined with the extension and skipping missing parts.
				// When both are missing, the row shows the connection id, or an empty name as a
				// last resort.
				var name = string.Join(" · ", new[] { PhoneJson.Str(u, "displayName") ?? PhoneJson.Str(u, "name"), PhoneJson.Str(u, "extension") }.Where(s => s != null));
				lines.Add(new("pmDelTrunkConnOf", new Dictionary<string, string> { ["name"] = name.Length > 0 ? name : PhoneJson.Str(u, "connectionId") ?? "" },
					PhoneJson.Str(u, "operatorId")));
				continue;
			}
			// However many uses lack a rule or connection, they add one shared row, placed after
			// all named rows.
			nameless = true;
		}
		if (nameless)
			lines.Add(new PbxUsageLine("pmDelTrunkOutWithout", new Dictionary<string, string>(), null));
		return lines;
	}

	// The next confirm step for a delete that was refused. Pure so the left
	// action and the tests share the exact transition.
	public static PbxTrunkDeleteFlow? OnDeleteError(string trunkId, PbxManageException e) => e.Action switch
	{
		PbxErrorAction.ConfirmForce or PbxErrorAction.Blocked =>
			new PbxTrunkDeleteFlow(trunkId, UsageLines(e),
				e.Action == PbxErrorAction.ConfirmForce && e.CanForce,
				e.Action == PbxErrorAction.Blocked || e.Code == "trunk_in_use_connection",
				e.Key),
		_ => null,
	};

	// The server's own wording, listing the connections that hold the trunk.
	public static string FlowText(PbxTrunkDeleteFlow f, PbxText t) => f.Key is { } k
		? t(k, ("list", string.Join(", ", f.Usage.Where(u => u.OperatorId != null).Select(u => u.Params.GetValueOrDefault("name")))))
		: "";

	public static string UsageText(PbxUsageLine u, PbxText t) => t(u.Key, [.. u.Params.Select(kv => (kv.Key, (object)kv.Value))]);

	// Disposition (Force):
	//   disabledRuleIds     — rules with no target left that were switched off
	//   conditionLostRuleIds— number rules that lost their only condition,
	//                         now rest on every call
	public static (int disabled, int numberOnly) DeleteOutcome(JsonElement o)
		=> ((PhoneJson.Prop(o, "disabledRuleIds") is { ValueKind: JsonValueKind.Array } d ? d.GetArrayLength() : 0),
			(PhoneJson.Prop(o, "conditionLostRuleIds") is { ValueKind: JsonValueKind.Array } c ? c.GetArrayLength() : 0));

	// machine.trunks[id], together with what the machine has applied.
	public static PbxMachineTrunk? MachineTrunk(JsonElement observations, string trunkId)
	{
		if (PhoneJson.Obj(observations, "machine") is not { } machine) return null;
		var applied = PhoneJson.Obj(machine, "vm") is { } vm ? PhoneJson.Obj(vm, "applied") : null;
		// The cast to nullable makes a missing trunk come back as null instead of a default
		// JsonElement, so Present and the lookups below can tell absence apart.
		var trunk = PhoneJson.Objects(machine, "trunks").Cast<JsonElement?>().FirstOrDefault(x => PhoneJson.Str(x!.Value, "trunkId") == trunkId);
		var reg = trunk is { } tr ? PhoneJson.Obj(tr, "regError") : null;
		return new PbxMachineTrunk(
			Present: trunk != null,
			Registered: trunk is { } y ? PhoneJson.Bool(y, "registered") : null,
			State: trunk is { } z ? PhoneJson.Str(z, "state") : null,
			RegErrorCode: reg is { } r ? PhoneJson.Int(r, "code") : null,
			RegErrorKind: reg is { } rk ? PhoneJson.Str(rk, "kind") : null,
			Stopped: reg is { } rs && PhoneJson.Bool(rs, "stopped") == true,
			AppliedRev: applied is { } ar ? PhoneJson.Long(ar, "appliedRev") : null,
			ApplyError: applied is { } ae && PhoneJson.Bool(ae, "error") == true,
			RegSinceMs: reg is { } rt ? PhoneJson.TimeMs(rt, "since") : null);
	}

	// A check may only pass once the machine *carries the saved version*, and
	// only under the clock of this attempt: `regError.since` spans reloads, so
	// on its own it would declare “still cannot register” from a failure that
	// predates the click. Applied = the machine has caught up with our save
	// (appliedRev reached it); without a revision on either side there is
	// nothing to wait for.
	public static bool Applied(PbxMachineTrunk m, long? savedRev, long? savedAtMs = null, bool isNew = false)
	{
		if (m is null) return false;
		// Passes when there is no revision to wait for on either side, or the machine's applied
		// revision has reached the saved one. With savedRev 12, appliedRev 11 waits and appliedRev
		// 12 passes.
		if (savedRev is not { } r || m.AppliedRev is not { } applied || applied >= r) return true;
		// A trunk created in this attempt can exist only through this save — no
		// fact from before the check can describe it.
		if (isNew && m.Present) return true;
		// A registration error first seen at or after the save time can only come from the saved
		// version. An older error, even one still shown, never passes here.
		return m.RegSinceMs is { } since && savedAtMs is { } p && since >= p;
	}

	public static PbxCheckOutcome RegistrationOutcome(PbxMachineTrunk? m, long? savedRev, bool register, long? savedAtMs = null, bool isNew = false)
	{
		if (m is null) return PbxCheckOutcome.Wait;
		var applied = Applied(m, savedRev, savedAtMs, isNew);
		// An apply error fails the check only while our save is not applied. Once applied, the
		// registration facts below decide.
		if (m.ApplyError && !applied) return PbxCheckOutcome.Fail;
		if (!applied) return PbxCheckOutcome.Wait;

		if (!register) return PbxCheckOutcome.Ok;
		if (!m.Present || m.Registered is null) return PbxCheckOutcome.Wait;
		if (m.Registered.Value) return PbxCheckOutcome.Ok;
		if (string.Equals(m.State, "Rejected", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(m.State, "Stopped", StringComparison.OrdinalIgnoreCase)) return PbxCheckOutcome.Fail;
		// Not registered, yet no state, error code, kind or stop has been reported, so the machine
		// may still be trying and the check keeps waiting.
		return m.RegErrorCode is not null || m.RegErrorKind is not null || m.Stopped
			? PbxCheckOutcome.Fail : PbxCheckOutcome.Wait;
	}

	// What to change once the check gives up. Pure so the wording is tested.
	public static string CheckFix(PbxMachineTrunk? m, bool register)
	{
		if (!register) return "pmTrkIpNotAllowed";
		if (m is null) return "pmTrkFixServer";
		var refusal = RefusalKey(m.RegErrorCode, m.RegErrorKind);
		return refusal is "pmTrkErrAuth" or "pmTrkErrForbidden" or "pmTrkErrNotFound" ? "pmTrkFixData" : "pmTrkFixServer";
	}

	/// <summary>
	/// updatedAt is preferred over createdAt. This time is the savedAtMs that Applied compares
	/// against.
	/// </summary>
	public static (string? trunkId, long? rev, long? savedAtMs) Saved(JsonElement o)
	{
		var t = PhoneJson.Obj(o, "trunk");
		return (t is { } x ? PhoneJson.Str(x, "id") : null, PhoneJson.Long(o, "rev"),
			t is { } tr ? PhoneJson.TimeMs(tr, "updatedAt") ?? PhoneJson.TimeMs(tr, "createdAt") : null);
	}

	public static bool ProbeOk(JsonElement o) => PhoneJson.Obj(o, "result") is { } r && PhoneJson.Bool(r, "ok") == true;

	// ---- The form and what it writes ---------------------------------------
	// E.164 digits with an optional plus, checked once separators are dropped.
	static readonly Regex NumberRe = new(@"^\+?[0-9]{3,20}$", RegexOptions.CultureInvariant);
	static readonly Regex Separators = new(@"[\s()-]", RegexOptions.CultureInvariant);

	/// <summary>
	/// Separators are removed before matching, so "+1 (234) 567-890" is checked as "+1234567890". A
	/// plus is accepted only at the start.
	/// </summary>
	public static bool NumberOk(string? s) => NumberRe.IsMatch(NormalizeNumber(s));

	// Spaces, brackets and dashes are dropped, so a separator-only change is
	// not an edit.
	public static string NormalizeNumber(string? s) => Separators.Replace(s ?? "", "");

	// A language tag: two or three letters, optionally with a region.
	static readonly Regex LangRe = new(@"^[a-z]{2,3}(-[A-Za-z]{2})?$", RegexOptions.CultureInvariant);
	/// <summary>
	/// A blank value is accepted as no language. The first part must be lowercase, while the region
	/// may be either case: "en-GB" and "en-gb" pass, "EN" does not.
	/// </summary>
	public static bool LangOk(string? s) => string.IsNullOrWhiteSpace(s) || LangRe.IsMatch(s.Trim());

	public static JsonObject NewLine(string trunkId, string number, string? label) => new()
	{
		["number"] = NormalizeNumber(number).Trim(),
		["label"] = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
		["enabled"] = true,
		["source"] = new JsonObject { ["kind"] = "trunk", ["trunkId"] = trunkId },
	};

	// Only what actually changed. number and source never travel.
	public static JsonObject? LinePatch(PbxLine line, string label, bool enabled, string? language)
	{
		var o = new JsonObject { ["id"] = line.Id };
		// A blank label counts as null, so whitespace over an unset label is no change.
		if ((string.IsNullOrWhiteSpace(label) ? null : label.Trim()) != line.Label)
			o["label"] = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
		if (enabled != line.Enabled) o["enabled"] = enabled;
		var lang = string.IsNullOrWhiteSpace(language) ? null : language.Trim();
		if (lang != line.Language) o["language"] = lang;
		// Only the id means nothing changed, so no patch is sent.
		return o.Count > 1 ? o : null;
	}

	/// <summary>
	/// Observations with no non-empty action are dropped.
	/// </summary>
	public static IReadOnlyList<PbxDiscovered> Discovered(JsonElement o, string trunkId)
		=> [.. PhoneJson.Objects(o, "observations")
			.Where(x => PhoneJson.Str(x, "trunkId") == trunkId && PhoneJson.Str(x, "number") != null)
			.Select(x => new PbxDiscovered(PhoneJson.Str(x, "number")!, PhoneJson.Str(x, "status") ?? "",
				[.. PhoneJson.Strings(x, "actions")?.Where(a => a.Length > 0) ?? []]))
			.Where(d => d.Actions.Count > 0)];

	// Received line id → its target label, from the inbound plan. Empty when
	// there is no inbound plan.
	public static IReadOnlyDictionary<string, string> GoesTo(PbxOverview o)
	{
		var dict = new Dictionary<string, string>(StringComparer.Ordinal);
		if (PbxHubModel.Inbound(o) is not { } inbound) return dict;
		foreach (var line in PhoneJson.Objects(inbound, "lines"))
		{
			var id = PhoneJson.Str(line, "lineId");
			var label = PhoneJson.Str(line, "targetLabel") ?? PhoneJson.Str(line, "ruleName");
			// targetLabel is preferred over ruleName, and a later entry for the same line id
			// replaces an earlier one.
			if (id != null && label != null) dict[id] = label;
		}
		return dict;
	}

	/// <summary>
	/// A disabled line reads as off even when the inbound plan routes it.
	/// </summary>
	public static string LineState(PbxLine l, IReadOnlyDictionary<string, string> goes, PbxText t)
		=> !l.Enabled ? t("pmOff")
			: goes.TryGetValue(l.Id, out var target) ? t("pmNumGoesTo", ("target", target))
			: t("pmNumUnrouted");

	public static IReadOnlyList<PbxTrunkRegEvent> RegHistory(JsonElement o)
		=> [.. PhoneJson.Objects(o, "items").Where(x => PhoneJson.Str(x, "at") != null)
			.Select(x => new PbxTrunkRegEvent(PhoneJson.Str(x, "at"), PhoneJson.Str(x, "kind") ?? "", PhoneJson.Str(x, "state")))];

	/// <summary>
	/// Any kind other than these two is shown as a refusal, with the state as its reason.
	/// </summary>
	public static string RegEventText(PbxTrunkRegEvent e, PbxText t) => e.Kind switch
	{
		"registered" => t("pmTrkRegistered"),
		"unregistered" => t("pmRegLost"),
		_ => t("pmRefusedReason", ("reason", e.State ?? "—")),
	};

	// Why a call or action through the trunk could not go ahead.
	public static string FailureKey(PbxManageException? e) => e?.Code switch
	{
		null => e?.Key ?? "pmErrGeneric",
		"no_extension" => "pmWhyNoOwnExtension",
		"outbound_off" or "trunk_code_missing" => "pmWhyWebOnly",
		"trunk_call_unsupported" or "executor_feature_required" or "firmware_update_required" => "pmWhyFirmware",
		"trunk_disabled" => "pmTrkSwitchedOff",
		"trunk_no_registration" => "pmTrkIpAccess",
		"pbx_offline" => "pmPbxStopped",
		_ => e!.Action == PbxErrorAction.ReloadCanon ? "pmErrChangedElsewhere" : e.Key,
	};

	public static string DiagError(PbxManageException? e) => e?.Code switch
	{
		"pbx_offline" => "pmPbxStopped",
		"executor_feature_required" => "pmWhyFirmware",
		_ => e?.Key ?? "pmErrGeneric",
	};

	// Registration can only be acted on for an enabled trunk that registers.
	public static PbxElementState RegisterState(PbxElementState rights, PbxTrunk t)
	{
		// A denial from rights is returned unchanged so its own reason is kept over the trunk's.
		if (!rights.IsEnabled) return rights;
		if (!t.Enabled) return PbxElementState.Off("pmTrkSwitchedOff");
		if (!t.Register) return PbxElementState.Off("pmTrkIpAccess");
		return rights;
	}

	public static string CredentialsText(PbxTrunk t, PbxText tx)
	{
		// An IP-access trunk has no login to show.
		if (!t.Register) return tx("pmTrkIpAccess");
		return t.PasswordSet
			? tx("pmTrkLoginSaved", ("login", t.Username ?? ""))
			: tx("pmFieldLogin") + ": " + t.Username;
	}

	public static string OutboundText(PbxTrunkUse u, PbxText t)
		=> u.OutboundDefault ? t("pmTrkOutDefault")
			: u.OutboundRules > 0 ? t("pmTrkOutInRules", ("n", u.OutboundRules))
			: t("pmTrkOutNone");

	public static JsonObject TestCallBody(string trunkId, string number) => new()
	{
		["trunkId"] = trunkId,
		["number"] = NormalizeNumber(number),
	};

	/// <summary>
	/// At most 30 polls for a check (90 s at 3 s) and 50 for diagnostics (150 s at 3 s).
	/// </summary>
	public static readonly TimeSpan CheckPoll = TimeSpan.FromSeconds(3);
	public static readonly TimeSpan CheckMax = TimeSpan.FromSeconds(90);
	public static readonly TimeSpan DiagPoll = TimeSpan.FromSeconds(3);
	public static readonly TimeSpan DiagMax = TimeSpan.FromSeconds(150);
	public static readonly TimeSpan BackgroundWipe = TimeSpan.FromMinutes(1);
}
