/*
 * Turns a call into intercom conditions and UI text, keeping no state of its own. RefOf classifies
 * the call as p2p, local, pbx or cloud, using ExtOf to pull a dialable extension out of the remote
 * party. LocalReason turns that classification into an offline reason, and ReasonKeys/ReasonText
 * map any reason to localized keys, whether it came from LocalReason or from a server error via
 * ReasonOf. Subtitle and DialogText render a CallIntercomUi through caller-supplied lookup
 * delegates, so all wording comes from outside this class. It also mints and hashes intercom
 * secrets and fixes the wait, poll and hang-up delays.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Intercom;

/// <summary>
/// 通话页「对讲」一摞纯的推导。只做推导，不碰网络/引擎。
/// 页面先用它把按钮带对（不等服务回话），服务用同样的判据兜底。
/// </summary>
public static partial class CallIntercomLogic
{
    /// <summary>拨号 user 的上限。</summary>
    public const int MaxExtLen = 8;

    /// <summary>听到台面：外呼的一方。</summary>
    public const string RoleStaff = "staff";

    /// <summary>听到本人：台面附线拨过来的一方。</summary>
    public const string RoleStand = "stand";

    /// <summary><b>stand</b>：坐台面的说。</summary>
    public const string ModeStand = "stand";

    /// <summary>
    /// <b>talk</b>：台面请本人对讲。
    /// </summary>
    public const string ModeTalk = "talk";

    /// <summary>「abc」没打成一个号码（见 <see cref="ExtOf"/>）。</summary>
    [GeneratedRegex("^[0-9*#]{1,16}$")]
    private static partial Regex ExtRe();

    /// <summary>线人名址前的 sip:/sips:/tel: scheme。</summary>
    [GeneratedRegex(@"^(sips?|tel):", RegexOptions.IgnoreCase)]
    private static partial Regex SchemeRe();

    /// <summary>
    /// Whitespace and hyphens are removed from the user part, so "10 0" and "1-00" both normalize
    /// to "100".
    /// </summary>
    [GeneratedRegex(@"[\s-]")]
    private static partial Regex SpaceRe();

    /// <summary>
    /// 从通话「对方」抽出拨入会的号码。<c>&lt;sip:100@10.2.3.4;tag=abc&gt;</c> 这种
    /// 原样不是我们的拨号格式——取 user：先去尖括号包裹，掐 scheme 与 @host，再在
    /// ;（参数）处掐断。取不出拨号格式的号码读作 null。
    /// </summary>
    public static string? ExtOf(string? remote)
    {
        // Trimming first lets padded input such as " <sip:100@host> " still unwrap.
        if (remote is null) return null;
        var s = remote.Trim();
        // Each angle bracket is stripped on its own and only once, so a bare "sip:100@host" passes
        // through unchanged.
        if (s.StartsWith('<')) s = s[1..];
        if (s.EndsWith('>')) s = s[..^1];
        // Only a leading sip:, sips: or tel: is removed, in any letter case.
        s = SchemeRe().Replace(s, "");
        var at = s.IndexOf('@');
        if (at >= 0) s = s[..at];
        var sc = s.IndexOf(';');                 // ;tag=、;transport=
        // Without an @ this cut still applies, so parameters written right after the user are
        // dropped.
        if (sc >= 0) s = s[..sc];
        s = SpaceRe().Replace(s, "");
        // Accepts 1 to 16 digits, * or #, and the 8-character limit is applied later by
        // LocalReason. For example, "tel:+1-555;ext=2" becomes "+1-555", then "+1555", and is
        // rejected because + is outside the set.
        return ExtRe().IsMatch(s) ? s : null;
    }

    /// <summary>通话的对讲条件。</summary>
    public static CallIntercomRef RefOf(PhoneCallView c)
    {
        // 拨入与拨出的点对点通话都带 PeerHex 或 Peer 形态的 Id。
        // 这类是 P2P，没有路由对讲边。
        if (c.PeerHex is null && !PhoneEngine.IsPeer(c.Id))
        {
            // With no cloud call id, a call bound to a local line is classed as local with no
            // extension; otherwise it is a pbx call whose extension comes from the number and may
            // be null.
            if (string.IsNullOrEmpty(c.CloudCallId))
                return c.LocalLineId is not null
                    ? new CallIntercomRef("local", null, null)
                    : new CallIntercomRef("pbx", ExtOf(c.Number), null);
            // A cloud call keeps both the extension and its cloud id, and LocalReason lets it
            // through whatever the extension is.
            return new CallIntercomRef("cloud", ExtOf(c.Number), c.CloudCallId);
        }
        // Any call with a PeerHex, or with an Id that PhoneEngine.IsPeer accepts, ends here with
        // neither extension nor cloud id.
        return new CallIntercomRef("p2p", null, null);
    }

    /// <summary>
    /// 判据的离线告因（UI 文案见 <see cref="ReasonKeys"/>）。
    /// 这里只出「这通话上不去」的那一摞。
    /// </summary>
    public static string? LocalReason(CallIntercomRef r) => r switch
    {
        // 点对点没有路由对讲边——不是故障。
        { Kind: "p2p" } => "p2p_call",
        // 本地线没有分机。
        { Kind: "local" } => "not_extension",
        { CloudCallId: not null } => null,
        { Ext: null } or { Ext.Length: > MaxExtLen } => "not_extension",
        _ => null,
    };

    /// <summary>
    /// 代拨路径的「我听到什么」。外呼的一方听到台面；另一方听到本人。
    /// </summary>
    public static string RoleOf(bool outgoing) => outgoing ? RoleStaff : RoleStand;

    /// <summary>
    /// 邀请来自本通话的分机才代答。
    /// </summary>
    public static bool ShouldAnswer(string? inviteFromExt, string callExt)
        => !string.IsNullOrEmpty(inviteFromExt) && inviteFromExt == callExt;

    /// <summary>台面对上了本人（线连上了）。</summary>
    public static bool TalkConnected(TalkView? v)
        => v is { Ended: null } && v.Members.Any(m => !m.Me && m.State == TalkPresence.OnLine);

    /// <summary>
    /// 离线理由的文案键。owner = true 时给拥有人的开启说明，否则给座席的。
    /// </summary>
    public static IReadOnlyList<string> ReasonKeys(string? reason, bool owner) => reason switch
    {
        "intercom_off" => ["CtrIcWhyOff", owner ? "CtrIcCallEnableOwner" : "CtrIcCallEnableStaff"],
        "role" or "person" or "policy_off" => ["CtrIcCallWhyNoRight"],
        "no_balance" => ["CtrWhyNoBalance"],
        "cap_reached" => ["CtrWhyCapReached"],

        "cloud" or "location" => ["CtrIcWhyRegion"],
        "p2p_call" or "not_extension" or "not_staff_call" or "not_participant" => ["CtrIcCallWhyNotExt"],
        "not_staff_extension" => ["CtrTkErrNotStaff"],
        _ => ["CtrUnavailable"],
    };

    /// <param name="owner">当前配置的拥有人位（<see cref="CallIntercomUi.Owner"/>）。</param>
    public static string ReasonText(string? reason, bool owner, Func<string, string> get)
        => string.Join(". ", ReasonKeys(reason, owner).Select(get));

    /// <summary>
    /// 通话条下方的说明行（完整一句）。
    /// </summary>
    public static string? Subtitle(CallIntercomUi u, Func<string, string> get, Func<string, string> talkWith)
    {
        // While the service check is pending nothing is shown, even if a reason is already set.
        if (u.Checking) return null;
        if (u.Enabled)
        {
            if (u.Mode == ModeStand) return get("CtrIcCallStand");
            // Enabled with a mode other than stand or talk yields null. In talk mode the peer is
            // named by name, then extension, then an empty string.
            return u.Mode == ModeTalk
                ? talkWith(u.PeerName ?? u.PeerExt ?? "")
                : null;
        }
        // Uses the same ReasonText call and Owner flag as DialogText, so subtitle and dialog give
        // one sentence.
        return ReasonText(u.Reason, u.Owner, get);
    }

    /// <summary>
    /// 对讲对话框正文。不可用 = 为什么 + 怎么办；可用 = 按阶段描述。
    /// </summary>
    public static string? DialogText(CallIntercomUi u, Func<string, string> get, Func<string, string> talkWaiting)
    {
        if (!u.Enabled)
        {
            return ReasonText(u.Reason, u.Owner, get);
        }
        // Phases other than Waiting, Connected and Failed give no body text, and only Waiting
        // tells talk mode apart from the others.
        return u.Phase switch
        {
            CallIntercomPhase.Waiting => u.Mode == ModeTalk
                ? talkWaiting(u.PeerName ?? u.PeerExt ?? "")
                : get("CtrIcCallWaiting"),
            CallIntercomPhase.Connected => get("CtrIcCallDone"),
            CallIntercomPhase.Failed => get("CtrIcCallFailed"),
            _ => null,
        };
    }

    /// <summary>对讲约定串：<c>icd1.</c> + 32B base64url，去尾等号。</summary>
    public static string NewSecret()
    {
        Span<byte> raw = stackalloc byte[32];
        RandomNumberGenerator.Fill(raw);
        // 32 random bytes encode to 44 base64 characters ending in one '='. Trimming it and
        // swapping + and / for - and _ leaves 43 URL-safe characters, or 48 with the prefix.
        return "icd1." + Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>小写十六进制 SHA-256。</summary>
    public static string Sha256Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// 等候上限：45 秒。
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(45);

    /// <summary>台面轮询间隔。</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(3000);

    /// <summary>成功后收线前停这么久——关掉的瞬间提示会被砍掉。</summary>
    public static readonly TimeSpan HangupDelay = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// 服务器答了的离线理由：先取回包里的 reason；对端没装 PBX 为 not_deployed；
    /// 否则取错误码，没有错误码即「offline」。
    /// </summary>
    public static string ReasonOf(PhoneApiException e) =>
        (e.Body is { } body ? FromCallCheck.Str(body, "reason") : null)         // 「判据为什么不过」一句话
        ?? (e.NotDeployed ? "not_deployed" : string.IsNullOrEmpty(e.Code) ? "offline" : e.Code);
}
