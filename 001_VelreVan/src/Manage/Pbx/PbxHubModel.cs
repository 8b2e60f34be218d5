using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Pure parts of the hub: the staleness predicate the polling wants,
/// the Attention navigation targets, the hub's own composed lines, the
/// daynight-code rule.
/// </summary>
public static class PbxHubModel
{
  /// <summary>
  /// AttentionMore always subtracts this constant, not the take passed to Attention, so a different
  /// take leaves the "more" figure counted against 3 rows.
  /// </summary>
  public const int AttentionRows = 3;
  public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
  public const string DaynightCode = "*28";

  public const string AdminTelephony = "/telephony";

  // The chrome: the size the manual asks for, the layout the
  // window switches on.
  public const double WindowWidth = 980, WindowHeight = 720, TwoPaneMinWidth = 760, ListPaneWidth = 400;

  public static bool Native(PhoneSsContext ctx) =>
    ctx != null && ctx.Flags.Contains(PhoneSsFlag.NativeManage) && PhoneSsEntry.PmHubView.Visible(ctx);

  /// <summary>The context the element-state rules read for the hub's own
  /// controls — shared by the hub window and the per-object forms it opens,
  /// so a revoke means the same thing in both places. The caps on the context
  /// are this call's; what the server told us of it is the overview's.</summary>
  public static PbxRightsCtx RightsCtx(PbxOverview o, PhoneSsContext ctx)
  {
    var pbx = o?.Pbx;
    // Suspension from either source forces true. Otherwise the overview's own value stands, which
    // may be null. Any tier other than the two known words gives null, not false.
    return new(pbx?.Suspended == true || ctx?.Pbx == PhoneSsPbxState.Suspended ? true : pbx?.Suspended,
               pbx?.Tier switch { "dedicated" => true, "shared" => false, _ => null });
  }

  /// <summary>What a right buys this account here and now — null when the
  /// operation is off stage. See <see cref="PbxManageRights"/> for why the
  /// overview, not the context's caps, is what decides a Hidden.</summary>
  public static PbxElementState State(string right, PhoneSsContext ctx, PbxOverview o) =>
    ctx != null ? PbxManageRights.State(right, PbxCaps.From(ctx), RightsCtx(o, ctx)) : PbxElementState.Hidden;

  /// <summary>What the hub shows instead of the balance sheet. The verbs are
  /// the caller's right to have them: an operator may not order.</summary>
  public static PbxEmpty Empty(PhoneSsContext ctx, PbxOverview o)
  {
    // A missing or failed count never raises the empty-trunks or empty-operators flag. Only an
    // explicit zero does, and only once the exchange exists.
    var none = ctx?.Pbx == PhoneSsPbxState.Ordered || o?.Pbx?.Status is "none" or "starting";
    var counts = o?.Counts;
    return new(
      none,
      !none && counts != null && counts.TryGetValue("trunks", out var n) && n == 0,
      !none && counts != null && counts.TryGetValue("operators", out var m) && m == 0);
  }

  /// <summary>The chooser's lights — composed from the Overview itself. A dead
  /// section has no figure, so no count can stand where it failed; each light
  /// takes the word why instead.</summary>
  public static IReadOnlyList<PbxLight> Lights(PbxOverview o, PbxText t, DateTimeOffset now)
  {
    var why = t("pmWhyUnknown");
    var zone = ZoneOf(o);
    return [
      PbxStatusLight(o, t, now) ?? new("pbx", why, PbxLevel.Unknown),
      TrunksLight(o, t) ?? new("trunks", why, PbxLevel.Unknown),
      PhonesLight(o, t) ?? new("phones", why, PbxLevel.Unknown),
      InboundLight(o, t, zone) ?? new("inbound", why, PbxLevel.Unknown)];
  }

  internal static PbxLight PbxStatusLight(PbxOverview o, PbxText t, DateTimeOffset now)
  {
    var p = o.PartFailed("pbx") ? null : o.Pbx;
    if (p == null) return null;
    // Suspension is checked before the status, so a suspended exchange shows suspended whatever
    // status it reports.
    if (p.Suspended == true)
      return new("pbx", t("pmPbxSuspended"), PbxLevel.Error, t("pmWhySuspended"));
    var line = p.Applying ? t("pmPbxApplying") : null;
    switch (p.Status)
    {
      case "ok":
        return new("pbx", t("pmPbxOk"), PbxLevel.Ok, line);
      case "starting" or "none":
        return new("pbx", t("pmPbxStarting"), PbxLevel.Warn, line);
      case "degraded":
        return new("pbx", t("pmPbxDegraded"), PbxLevel.Warn, line);
      case "silent":
        // Silent without a readable heartbeat yields null, and Lights then shows the unknown word
        // instead of a minute count.
        if (Parse(p.HeartbeatAt) is not { } at) return null;
        // Whole minutes are truncated and floored at 1, so a heartbeat 150 seconds old reads 2,
        // and one 20 seconds old, or stamped in the future, still reads 1 rather than 0 or a
        // negative figure.
        var min = Math.Max(1, (long)(now - at).TotalMinutes);
        return new("pbx", t("pmPbxSilent", ("min", min)), PbxLevel.Error);
      case "stopped":
        return new("pbx", t("pmPbxStopped"), PbxLevel.Error);
      case "error":
        return new("pbx", t("pmPbxError"), PbxLevel.Error);
      default:
        // An unrecognised status falls to the unknown light, never to Ok.
        return null;
    }
  }

  internal static PbxLight TrunksLight(PbxOverview o, PbxText t)
  {
    var tr = o.PartFailed("trunks") ? null : o.Trunks;
    if (tr == null) return null;
    string line = null;
    var arr = o.Raw.ValueKind == System.Text.Json.JsonValueKind.Object
      ? PhoneJson.Obj(o.Raw, "trunks") is { } tok
        ? PhoneJson.Objects(tok, "items").ToList()
        : new()
      : new();
    // A trunk counts as broken only when registration is expected and registered is explicitly
    // false. A missing enabled flag counts as enabled, and a missing registered flag does not
    // count as broken. Only the first such trunk is named.
    var broken = arr.FirstOrDefault(x =>
      PhoneJson.Bool(x, "enabled") != false && PhoneJson.Bool(x, "expectsRegistration") == true &&
      PhoneJson.Bool(x, "registered") == false);
    // FirstOrDefault gives a default element with an Undefined kind when no trunk matched.
    if (broken.ValueKind == System.Text.Json.JsonValueKind.Object)
    {
      var parts = new List<string>();
      var name = PhoneJson.Str(broken, "name");
      if (name is { Length: > 0 }) parts.Add("«" + name + "»");
      if (PhoneJson.Obj(broken, "regError") is { } re && PhoneJson.Long(re, "code") is { } code)
        parts.Add(t("pmRefusedReason", ("reason", code)));
      if (parts.Count > 0) line = string.Join(" · ", parts);
    }
    // With no expected registrations, the figure is the count of lines, and 0 when that count is
    // absent.
    var counted = tr.Expected > 0 ? t("pmOnlineOf", ("n", tr.Registered), ("total", tr.Expected))
                                  : t("pmCountNumbers", ("n", Count(o, "lines") ?? 0));
    // Failing trunks outrank everything: with 3 expected and 2 failing, 0 registered gives Error
    // and 1 registered gives Warn. Only with none failing can all-unknown turn the light Unknown.
    var level = tr is { Failing: > 0 } ? (tr.Registered == 0 ? PbxLevel.Error : PbxLevel.Warn)
              : tr.Expected > 0 && tr.Unknown >= tr.Expected ? PbxLevel.Unknown
              : PbxLevel.Ok;
    return new("trunks", counted, level, line);
  }

  internal static PbxLight PhonesLight(PbxOverview o, PbxText t)
  {
    var ph = o.PartFailed("phones") ? null : o.Phones;
    // Phones that don't report a known state give the unknown light, not a zero count.
    if (ph == null || !ph.ReportsKnown) return null;
    // Degraded and broken are summed, so 2 degraded and 1 broken give Warn with 3 problems.
    var localed = ph.Degraded + ph.Broken;
    return new("phones", t("pmOnlineOf", ("n", ph.Ok), ("total", ph.Total)),
      localed > 0 ? PbxLevel.Warn : PbxLevel.Ok,
      localed > 0 ? t("pmPhonesProblems", ("n", localed)) : null);
  }

  internal static PbxLight InboundLight(PbxOverview o, PbxText t, TimeZoneInfo zone)
  {
    var i = o.PartFailed("inbound") ? null : Inbound(o);
    if (i == null) return null;
    // A closed set outranks every line, so no current target is shown while it is closed.
    var closed = ClosedOf(i);
    if (closed != null)
    {
      // An "until" with no time and any unknown tag both fall to the holiday wording.
      string title = closed.Value.by switch
      {
        "until" when closed.Value.until is { } u => t("pmInboundClosedUntil", ("time", Clock(u, zone))),
        "until" => t("pmInboundClosedHoliday"),
        "phone" => t("pmInboundClosedPhone", ("code", DaynightCode)),
        _ => t("pmInboundClosedHoliday"),
      };
      return new("inbound", title, PbxLevel.Warn);
    }
    // The first enabled line with a target label names the current route. A missing enabled flag
    // counts as enabled.
    var first = PhoneJson.Objects(i.Value, "lines").FirstOrDefault(l =>
      PhoneJson.Bool(l, "enabled") != false &&
      PhoneJson.Str(l, "targetLabel") is { Length: > 0 });
    var title2 = first.ValueKind == System.Text.Json.JsonValueKind.Object
      ? t("pmInboundNow", ("number", PhoneJson.Str(first, "number")), ("target", PhoneJson.Str(first, "targetLabel")))
      : t("pmInboundOpen");
    return new("inbound", title2, PbxLevel.Ok);
  }

  /// <summary>The inbound block — the set couldn't be read is none at all, so
  /// the chooser can say the word.</summary>
  public static System.Text.Json.JsonElement? Inbound(PbxOverview o) =>
    o?.Raw.ValueKind == System.Text.Json.JsonValueKind.Object ? PhoneJson.Obj(o.Raw, "inbound") : null;

  /// <summary>Whether the inbound set is closed now; null when the inbound block is absent or its
  /// read failed, so the day switch can say it does not know.</summary>
  public static bool? ClosedNow(PbxOverview o) =>
    o is null || o.PartFailed("inbound") || Inbound(o) is not { } i ? null : ClosedOf(i) != null;

  /// <summary>The closed-by tag and the until-time — null when the set is open.</summary>
  public static (string by, string until)? ClosedOf(System.Text.Json.JsonElement? inbound)
  {
    var c = inbound is { } i ? PhoneJson.Obj(i, "closed") : null;
    if (c is not { } t || PhoneJson.Str(t, "by") is not { Length: > 0 } by) return null;
    var until = PhoneJson.Str(t, "until");
    // An empty until is turned into null so the "until" arm with no time falls to the holiday
    // wording.
    return (by, until is { Length: > 0 } ? until : null);
  }

  /// <summary>The timezone the hub's own clock speaks — the inbound block's
  /// timezone tag, the local zone when it is absent or unknown; used to render
  /// attention times.</summary>
  public static TimeZoneInfo ZoneOf(PbxOverview o)
  {
    var inbound = Inbound(o);
    var id = inbound is { } i ? PhoneJson.Str(i, "timezone") : null;
    if (id is { Length: > 0 })
    {
      try
      {
        // An unknown or invalid zone id falls through to the local zone.
        return TimeZoneInfo.FindSystemTimeZoneById(id);
      }
      catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
      {
      }
    }
    return TimeZoneInfo.Local;
  }

  /// <summary>Up to take rows, each with the object the press opens. The link
  /// /go already knows is built once and carried, never rebuilt from
  /// the wire here.</summary>
  public static IReadOnlyList<PbxAttnRow> Attention(PbxOverview o, PbxText t, int take = AttentionRows)
  {
    var zone = ZoneOf(o);
    return o.Attention.Take(take).Select(a =>
    {
      var args = new List<(string, object)>();
      if (a.Params is { ValueKind: System.Text.Json.JsonValueKind.Object } p)
        foreach (var kv in p.EnumerateObject())
        {
          // Strings pass as they are, and numbers and booleans pass as their JSON text, so true
          // becomes "true". Null, object and array values are dropped from the arguments.
          var text = kv.Value.ValueKind switch
          {
            System.Text.Json.JsonValueKind.String => kv.Value.GetString(),
            System.Text.Json.JsonValueKind.Number or System.Text.Json.JsonValueKind.True
              or System.Text.Json.JsonValueKind.False => kv.Value.GetRawText(),
            _ => null,
          };
          if (text is null) continue;
          // Only the named time params are converted, and only when they parse. Anything else
          // reaches the text untouched.
          if (TimeParams.Contains(kv.Name) && Parse(text) != null) text = Clock(text, zone);
          args.Add((kv.Name, text));
        }
      // Only the exact severity "error" marks a row as an error. Every other value renders as
      // non-error.
      return new PbxAttnRow(t(a.Key, [.. args]), a.Severity == "error", OpenOf(a));
    }).ToList();
  }

  /// <summary>The attention line's time params hold instants the person reads as
  /// wall time in the exchange's zone — the hub is the actor that converts, and
  /// nothing later in the chain ever does a second time.</summary>
  static readonly System.Collections.Generic.HashSet<string> TimeParams =
    new(System.StringComparer.Ordinal) { "since", "at", "lastAt", "until" };

  /// <summary>The wire's instant, converted for display — a value that
  /// doesn't parse is shown raw.</summary>
  internal static string Clock(string iso, TimeZoneInfo zone) =>
    Parse(iso) is { } at
      ? TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
      : iso;

  /// <summary>
  /// The overflow count takes the larger of the server's total and the list actually sent, less the
  /// rows shown. A total of 5 gives 2; a total of 0 with 4 items listed still gives 1; it never
  /// goes below 0.
  /// </summary>
  public static int AttentionMore(PbxOverview o) =>
    Math.Max(0, Math.Max(o.AttentionTotal, o.Attention.Count) - AttentionRows);

  /// <summary>The object an Attention line opens — from the link /go built;
  /// a missing or unknown screen falls to the diagnostics, which list the
  /// rest of the exchange's plain-language problems.</summary>
  public static PbxOpen OpenOf(PbxAttention a) =>
    (a.Screen.IndexOf('.') < 0 ? a.Screen : a.Screen[..a.Screen.IndexOf('.')]) switch
    {
      "PM1" => new PbxOpen(PbxTarget.Staff, a.ObjectId, a.OperatorId),
      "PM2" => new PbxOpen(PbxTarget.Trunks, a.ObjectId),
      "PM3" => new PbxOpen(PbxTarget.Routes, a.ObjectId),
      "PM6" => new PbxOpen(PbxTarget.Billing),
      "PM5" => new PbxOpen(PbxTarget.DiagServer, a.ObjectId),
      _ => new PbxOpen(PbxTarget.Diag, a.ObjectId),
    };

  /// <summary>
  /// A section whose count is absent shows no figure. Diagnostics shows one only when the attention
  /// total is above zero.
  /// </summary>
  public static IReadOnlyList<PbxSectionRow> Sections(PbxOverview o, PbxText t) =>
  [
    new(PbxTarget.Staff, "staff.list", Count(o, "operators") is { } ops
      ? ops.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
    new(PbxTarget.Trunks, "trunks.list", Count(o, "trunks") is { } trunks
      ? Count(o, "lines") is { } lines
        ? trunks + " · " + t("pmCountNumbers", ("n", lines))
        : trunks.ToString(System.Globalization.CultureInfo.InvariantCulture)
      : null),
    new(PbxTarget.Routes, "routes.view", Count(o, "routingRules") is { } rules
      ? rules.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
    new(PbxTarget.Rules, "policies.view", null),
    new(PbxTarget.Diag, "diag.view", o?.AttentionTotal is > 0 and var n
      ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
  ];

  /// <summary>The wizard has its own nonempty door: no balance
  /// sheet, but the house to empty is being built — reopening is the way back.</summary>
  public static bool SetupUnfinished(PbxSetupState s) =>
    s is { Revision: > 0 } && !string.IsNullOrEmpty(s.Step) && s.Step != "done";

  /// <summary>Absent/unparsable heartbeat gives no freshness line at all —
  /// never a guess the wire didn't make.</summary>
  public static string Freshness(PbxOverview o, PbxText t)
  {
    // The overview's own At stands in when the exchange sent no heartbeat. If neither parses,
    // there is no line.
    var hb = o.Pbx?.HeartbeatAt ?? o.At;
    return hb is { } s && Parse(s) != null
      ? t("pmHubFresh", ("time", Clock(s, ZoneOf(o))))
      : null;
  }

  static int? Count(PbxOverview o, string key) =>
    o?.Counts is { } c && c.TryGetValue(key, out var n) ? n : null;

  /// <summary>
  /// A string without an offset is read as UTC, so the later conversion to the exchange's zone is
  /// not applied to local time.
  /// </summary>
  static DateTimeOffset? Parse(string iso) =>
    iso is not null && DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
      ? at : null;

  /// <summary>The exception a daynight-code change ends with, as the few words
  /// the manual allows in the hub — the echo proof does the refusing, and
  /// result.switch=false comes back as a typed code.</summary>
  public static string DaynightMessage(System.Exception e) => e is PbxManageException p
    ? p.Code switch { "firmware_update_required" => "pmWhyFirmware", "daynight_code_off" => "pmWhyWebOnly", var c => p.Key }
    : "pmErrGeneric";

  /// <summary>A refused open (auth_end) ends the window; anything else is the
  /// retryable strip.</summary>
  public static PbxHubLoad LoadOf(System.Exception e) =>
    e is PbxManageException p && p.Action == PbxErrorAction.CloseForm ? PbxHubLoad.Revoked : PbxHubLoad.Unavailable;

  /// <summary>Where the hub sends a key — a destination TARGET, distinct from
  /// the window's own hub targets above. Feature targets carry
  /// ManagePurpose.Manage (auth_end: ALL coarse kinds, server may 403); the
  /// wizard carries Setup.</summary>
  public static PbxHubDest Dest(PbxOpen open, bool invite) => open.Target switch
  {
    PbxTarget.Staff or PbxTarget.StaffAdd =>
      new PbxHubDest.Web(ManagePurpose.Manage, invite ? "team" : null),
    PbxTarget.Trunks or PbxTarget.TrunkAdd => new PbxHubDest.Web(ManagePurpose.Manage, "number"),
    PbxTarget.Routes or PbxTarget.RouteCheck => new PbxHubDest.Web(ManagePurpose.Manage, "inbound"),
    PbxTarget.Rules => new PbxHubDest.Web(ManagePurpose.Manage, "recording"),
    PbxTarget.Wizard => new PbxHubDest.Web(ManagePurpose.Setup, null),
    PbxTarget.Billing or PbxTarget.Order => new PbxHubDest.Order(),
    _ => new PbxHubDest.Browser(AdminTelephony),
  };

  /// <summary>Own means absent — the server's own manage body sends pbx
  /// handles with NO ownerId (the section id never travels to a manager).</summary>
  public static PbxScope Scope(string ownerId, string locationId, string mySub) =>
    new(string.IsNullOrEmpty(ownerId) || ownerId == mySub ? null : ownerId, locationId);
}
