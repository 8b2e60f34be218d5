namespace VelreVan.Intercom;

/// <summary>
/// 通声の表示モデル (<see cref="TalkEngine"/> が状態から組み立てて、
/// 任意のビューアに渡す)。WinForms はこれを描くだけで、ロジックを
/// 持たない (README「?C# は View だけ」原則)。
/// </summary>
/// <param name="TalkId">通声の銘テキスト (null なら未確立)。</param>
/// <param name="Group">グループ通声か (1 対 1 はハンズフリー)。</param>
/// <param name="GroupName">グループ名 (表示用。空なら通声銘)。</param>
/// <param name="Me">自分の member_uid。</param>
/// <param name="Creator">自分が通声主か (主なら約束を畳む権利)。</param>
/// <param name="Joined">約束に参加済みか (member.accepted)。</param>
/// <param name="Connecting">約束へ歩いている最中か。</param>
/// <param name="Members">参加者 (回線別)。</param>
/// <param name="FloorId">発声権銘 (null なら床は空き、誰も話していない)。</param>
/// <param name="FloorName">発声権の人 (voice_gn で解けた名。未解決なら null)。</param>
/// <param name="Handsfree">ハンズフリー中か (1 対 1 は常に真)。</param>
/// <param name="Mic">マイクの状態。</param>
/// <param name="PttDown">PTT を押下中か。</param>
/// <param name="MyLang">自分の言語タグ (拡張機としての実値。未確立なら空)。</param>
/// <param name="NoRight">権利札が無く送話できない。</param>
/// <param name="SameLang">同じ言語で送話できない。</param>
/// <param name="Waiting">床待ち中か。</param>
/// <param name="Ended">終わった理由の銘 (call_gn; 続行中は null)。</param>
/// <param name="ErrorKey">状態行のログキー (接続不能など。無ければ空)。</param>
/// <param name="Feed">声の帳面に載った文 (旧い順)。</param>
public sealed record TalkView(
    string? TalkId,
    bool Group,
    string GroupName,
    string Me,
    bool Creator,
    bool Joined,
    bool Connecting,
    IReadOnlyList<TalkMemberView> Members,
    string? FloorId,
    string? FloorName,
    bool Handsfree,
    TalkMicState Mic,
    bool PttDown,
    string MyLang,
    bool NoRight,
    bool SameLang,
    bool Waiting,
    string? Ended,
    string ErrorKey,
    IReadOnlyList<TalkLine> Feed)
{
    /// <summary>ハンズフリーの切り替えを出すか (グループ通声でないときだけ)。</summary>
    public bool CanHandsfree => !Group;
}
