/*
 * Sorts a PBX log entry into one outcome kind and turns it into one line of text. CallOutcome.Of
 * checks the entry's fields in a fixed order (special, answered by me, colleague, explicit own
 * results, then fallbacks) and returns the first match. CallOutcomeText.Of maps that kind to a
 * localized text and appends the transfer target when the result kept one.
 */
using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>Итог записи лога PBX одной колонкой: кто ответил, иначе что случилось вместо.</summary>
public sealed record CallOutcomeResult(CallOutcomeKind Kind, int Sec = 0, PhonePbxParty? TransferredTo = null);

public static class CallOutcome
{
    /// <summary>
    /// Dial-leg results that count as not reached in PhoneOffline; matched ordinally and
    /// case-sensitively, unlike the kind checks there, which are lowercased.
    /// </summary>
    private static readonly HashSet<string> NotReached = new(StringComparer.Ordinal) { "planned", "unavailable", "chanunavail" };
    /// <summary>Категория итога записи: разбор полей записи в одном месте.</summary>
    public static CallOutcomeResult Of(PhonePbxLogEntry e, IReadOnlySet<string> myExtensions) {
        var transferred = e.Direction != "outbound" || !e.Roles.Contains("caller") ? e.TransferredTo : null;
        if (e.Special is not null) return new CallOutcomeResult(CallOutcomeKind.Special);
        // Either the role or the answering extension being one of mine counts as my answer.
        if (e.Roles.Contains("answered") || (e.AnsweredBy?.Extension is { } ext && myExtensions.Contains(ext)))
            return new CallOutcomeResult(CallOutcomeKind.YouAnswered, 0, transferred);
        // ответил коллега
        if (e.AnsweredByColleague is not null) return new CallOutcomeResult(CallOutcomeKind.Colleague, 0, transferred);
        if (e.MyResult == "busy_not_offered") return new CallOutcomeResult(CallOutcomeKind.BusyNotOffered);
        if (e.MyResult == "not_reached") return new CallOutcomeResult(CallOutcomeKind.NotReached);
        // An "offline" own result wins only for an unanswered call; an answered one falls through
        // to Status below.
        if (e.MyResult == "offline" && !CallAttempts.Answered(e)) return new CallOutcomeResult(CallOutcomeKind.PhoneOffline); // телефон офлайн
        // Must come before the PhoneOffline and CallerHungUp guesses, so an answered or outbound
        // call is never labelled offline or hung up.
        if (CallAttempts.Answered(e) || CallAttempts.Outbound(e)) return new(CallOutcomeKind.Status, 0, transferred);
        // «nicht erreichbar»: некому было звонить
        if (PhoneOffline(e, myExtensions)) return new(CallOutcomeKind.PhoneOffline);
        // «Anrufer aufgelegt»
        if (CallerHungUp(e)) return new(CallOutcomeKind.CallerHungUp, e.DurationSec > 0 ? e.DurationSec : e.RingSec);
        return new(CallOutcomeKind.Status);
    }

    /// <summary>Телефон был выключен: некому было звонить и никто не висел. Точная причина бэка — nobody_online.</summary>
    public static bool PhoneOffline(PhonePbxLogEntry e, IReadOnlySet<string> myExtensions) {
        if (e.EndReason == "nobody_online" && (e.Roles.Contains("rang") || e.Roles.Contains("callee"))) return true;
        // Иначе по шагам набора: была хоть одна линия мне, и у всех not_reached (planned/unavailable/chanunavail) без rang.
        if (myExtensions.Count == 0) return false;
        // Legs are dial targets on my extensions, leaving out skipped ones, upstream or external
        // kinds, and connection kinds other than none or "account".
        var legs = e.Steps.Where(s => s.Kind == "dial").SelectMany(s => s.TargetList)
            .Where(t => t.Extension != null && myExtensions.Contains(t.Extension) && t.Result != "skipped"
                && t.Kind.ToLowerInvariant() is not ("upstream" or "external")
                && (t.ConnectionKind ?? "").ToLowerInvariant() is "" or "account").ToList();
        // Needs at least one leg, none rang, and every result in NotReached; a null result fails.
        // Two legs, "planned" and "unavailable", neither rang → true.
        return legs.Count > 0 && legs.All(l => !l.Rang) && legs.All(l => l.Result is { } r && NotReached.Contains(r));
    }

    /// <summary>
    /// Cancelled by status or by end reason, and the hang-up side is blank or the caller.
    /// </summary>
    public static bool CallerHungUp(PhonePbxLogEntry e) =>
        (e.Status == "cancelled" || e.EndReason == "cancelled") && (string.IsNullOrWhiteSpace(e.HangupBy) || e.HangupBy == "caller");
}

public static class CallOutcomeText
{
    /// <summary>Одна строка колонки итога; при переводе дописывается, кому перевели.</summary>
    public static string Of(PhonePbxLogEntry e, IReadOnlySet<string> myExtensions, string? guest, PbxWords words, string? answeredByMode = null) {
        var t = words.Texts;
        var o = CallOutcome.Of(e, myExtensions);
        // Colleague falls back to the plain status text when no colleague line can be built.
        var result = o.Kind switch {
            CallOutcomeKind.Special => t.SpecialLabel(e.Special ?? ""),
            CallOutcomeKind.YouAnswered => t.Get("LogYouAnswered")!,
            CallOutcomeKind.Colleague => PbxTraceText.ColleagueAnswered(e, t, answeredByMode) ?? PbxTraceText.Status(e, words, guest),
            CallOutcomeKind.PhoneOffline => t.Get("LogPhoneOffline")!,
            CallOutcomeKind.BusyNotOffered => t.Get("LogBusyNotOffered")!,
            CallOutcomeKind.NotReached => t.Get("LogNotReached")!,
            CallOutcomeKind.CallerHungUp => o.Sec > 0 ? t.Fill("LogCallerHungUp", ("time", t.Duration(o.Sec))) : t.Get("GridOutcomeCallerGone")!,
            _ => PbxTraceText.Status(e, words, guest),
        };
        // The transfer text is joined to the result with " · ".
        var transfer = o.TransferredTo is { } p ? t.Fill("LogTransferredTo", ("name", PbxTraceText.Party(p, words))) : null;
        return transfer is null ? result : result + " · " + transfer;
    }
}
