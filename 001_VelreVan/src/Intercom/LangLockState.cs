using System.Collections.Generic;

namespace VelreVan.Intercom;

/// <summary>
/// 通話言語をロックする共有型。
/// <para>
/// 言語ホットキーはクリックごとに通話の <c>Options.Language</c> を単発で差し替えるが、
/// 再接続のたびに <c>SedaAccount.Language</c> が recommendedLanguage で上書きして
/// 戻した（装置側の混在や通話ごとの思わぬ切り替わりの温床）。ロックは「この通話は
/// この言語で」を通話横断で固定し、再接続後の再適用・接続済みへのライブ反映・
/// optn nodeChanged（別端末の変更）の受理/拒否判定を担う。
///
/// ここに置く型は純粋ロジックのみ（WPF・ネットワーク非依存）で、VelreVan.* の
/// 他プロジェクトも直接利用できるようにする（LoginQrPayload / Qwk と同じ方針）。
/// </para>
/// </summary>
/// <summary>通話言語もしくは自動制限。
/// 初期制限は配信側の <c>profile.screenLanguage</c>（制限値 <c>langs[]</c>・報告ラベル
/// <c>reportLangs[]</c>・表示名 <c>langLabel</c>・UI 言語 <c>ui.language</c>）から決まる。
/// 通話中の手動変更・局による変更（optn nodeChanged/confChanged の <c>trans.language</c>）
/// はここを通らず ConfTrans との照合で判定する（オンライン状態の追従。再掲まで破棄しない）。</summary>
public sealed record LangLocked(string Lang, LangClass Cls);

/// <summary>ロック機構の通話単位の状態（記録情報のみ。ネットワーク依存なし）。</summary>
/// <param name="Self">この端末の peerID。エンジン間の順序（相手 &lt; 自端末は立ち上がる側）
/// の判定に使う。判定は通話先・自動制限・ロックを問わず、サブドメインのある同士の
/// 通話のときにだけ行われる（相手共通の 1 判定。あとに確定したほうが先の判定に従う）。</param>
/// <param name="Locked">現在のロック（自動制限 or ダイアログ選択）。未ロックは null。再接続
/// の再適用はこの値だけを見る（ライブ追従で常に最新）。
/// 待機状態に「完全に戻る」とき（サブドメイン/ロックの証拠が消えた取消・disconnect）は
/// 記録違反防止のため立ち寄りなしで null に戻し、初期制限 <see cref="Initial"/>・却下候補
/// <see cref="Candidate"/>・却下記録 <see cref="Declined"/>・局の明示 trans の有無を消す
/// （影じゃんけん回答 <see cref="Offer"/>・立ち上がる役の再掲タイマーは残る。
/// 却下は特記 A スレッドセーフティ）。次の初期確定が初期制限を取り直して保証する。
/// 再掲（接続継続中）はここに触れない（明示された却下記録も初期制限も Locked も
/// 残す）。使い回しの反復（初期制限がない待機画面で
/// forced trans を次の端末へ回す再掲・ack なし）と disconnect 後の完全待機へ戻る
/// <see cref="Declined"/> の積み上がりで起きた誤りを避ける。
/// ダイアログ表示中（<see cref="Askable"/>）のスターター切断もこの取消に該当し、ダイアログ
/// 選択＝<see cref="Askable"/> なのでここが消されることはない。以前あった
/// ComeOn 本体が立ち寄りだった初期化とロック喪失の窓は解消している。
/// </param>
/// <param name="Initial">現在の接続で保存されている初期制限（自動制限 or ダイアログ選択。
/// ダイアログで決まった値も自動制限の記録へ保存する）。
/// <see cref="Locked"/> と区別して保持し、相手への請求は回答した
/// 端末の再掲から信頼できる初期制限があるときに決める（ネットワーク切替わりで Locked が
/// 消えても再掲の転送が止まらない）。接続終了でだけ null に戻り、次の通話のネゴシエーション
/// で取り直される。これだけで保存根拠になる場合があり、その間 <see cref="Askable"/> は true
/// のまま再掲の求めは行われない（保存根拠なしに届いた要求もダイアログへ移る）。</param>
/// <param name="Askable">ダイアログを出せる状態か（立ち上がる側＝ローカルに RC であるエンジンが
/// Askable=true。サブドメインのある同士のペアだけこの判定を使う。それ以外の通話は配信の
/// ロックで始める）。</param>
/// <param name="Candidate">ネゴで採用した保存された却下済み言語（必須記録の代用。宛先不明の
/// 求めや出荷先読みの採用が提案・却下した言語に戻ることを防ぐ）。</param>
/// <param name="Offer">影じゃんけんで選ばれた数字（立ち上がる側で乱数を 1 回引く）。</param>
/// <param name="Declined">却下済み言語（別端末への継続提案から除外）。</param>
/// <param name="Notice">接続プロセス消費型の通知（装置側の接続で局の明示だった旨。再接続の
/// replacement の報告へ流し、開始ごとにクリアする。永続表示はしない）。</param>
/// <param name="Off">インターカム通話中（<c>conference 1</c> 受信〜解除）か。立ち上がる側が
/// 合意できていない求めの再掲タイマーはこの間だけ動かし、導入・再掲は合意後に始める。</param>
/// <param name="Seq">メッセージ/再掲世代。変更のたびに増やし、遅延した古い送達結果・再掲が
/// 新しい世代を上書きしないようにする。</param>
public sealed record LangLockState(
    string? Self,
    LangLocked? Locked,
    LangLocked? Initial,
    bool Askable,
    LangLockCandidate? Candidate,
    LangLockOffer? Offer,
    IReadOnlyList<string> Declined,
    LangLockNotice? Notice,
    bool Off,
    int Seq)
{
    public static readonly LangLockState Empty = new(
        null, null, null, true, null, null, [], null, false, 0);
}

/// <summary>表示反映用の導出済みビュー（<see cref="LangLock.View"/>・照合計算はネゴ
/// 時にマシン側で済ませておく。UI はここを見るだけで機構の内部を読まない）。</summary>
/// <param name="Target">装置側の接続で表示を切り替える言語（切替不能はショートネーム anms・
/// 列挙にない区分は null）。</param>
/// <param name="Cls">表示言語ボタンの色分け（自動制限 / ユーザーが手動でロック /
/// チャンネル受信者の切換依頼）。局の明示 trans（confTrans/optn）で決まった言語も
/// <see cref="LangLock.View"/> が投影する。null はボタンを色づけしない。</param>
/// <param name="Offer">求めを出して返事を待っている間（決定後は消える）。</param>
/// <param name="Notice">接続プロセス消費型の通知（旧 State.Notice の置き換え）。</param>
/// <param name="Off">インターカム通話中か（言語機構は動かず、Target は <c>profile.language</c>
/// そのままになる）。</param>
public sealed record LangLockView(
    string? Target,
    LangClass? Cls,
    LangLockOffer? Offer,
    LangLockNotice? Notice,
    bool Off);
