/*
 * Reduces the Help rows' results and the last check run to one state for the overview tile,
 * tagging the failed row or the problem behind it.
 */
using VelreVan.UiModel;

namespace VelreVan.Diag;

public sealed record HelpSummary(HelpState State, string? RowTag = null, PhoneCheckProblem? Problem = null,
                                 long? AtMs = null);

// ============================================================================
// сводка для обзорной плитки Помощи: сбой строки Помощи важнее всего; иначе по последней
// проверке — блокер даёт «нужно исправить», предупреждение — «внимание», без проблем — «работает».
// ============================================================================
public static class HelpCenter {
  public const string RowInternet = "check_internet_result";
  public const string RowTelephony = "check_telephony_result";
  public const string RowMic = "check_mic_result";
  public const string RowSound = "check_sound_result";
  public const string RowIncoming = "check_incoming_result";

  /// <summary>
  /// Default platform used to filter problems; problems marked all apply to every platform.
  /// </summary>
  public const string Platform = "windows";

  // rows: строки Помощи → был ли сбой именно этой строки
  public static HelpSummary Summarize(IReadOnlyList<(string Tag, HelpRowResult Result)> rows, PhoneCheckRun? last,
                                      string platform = Platform) {
    // Rows are scanned in order and the first NeedsFix row wins before the last run is looked at.
    foreach (var (tag, result) in rows) {
      if (result == HelpRowResult.NeedsFix) return new(HelpState.NeedsFix, RowTag: tag);
    }
    if (last is null) return new(HelpState.NotChecked);
    // Example: with a warn on windows and a blocker on another platform, only the warn survives
    // the filter and the result is Warn.
    var problems = last.Problems.Where(p => p.Platform == "all" || p.Platform == platform).ToList();
    // A blocker anywhere outranks an earlier warn; within one severity the first listed problem is
    // shown.
    var blocker = problems.FirstOrDefault(p => p.Severity == "blocker");
    if (blocker is not null) return new(HelpState.NeedsFix, Problem: blocker, AtMs: last.FinishedAtMs);
    var warn = problems.FirstOrDefault(p => p.Severity == "warn");
    if (warn is not null) return new(HelpState.Warn, Problem: warn, AtMs: last.FinishedAtMs);
    return new(HelpState.Works, AtMs: last.FinishedAtMs);
  }
}
