namespace VelreVan.Check;

/// <summary>A locale-free user-facing string: a resource id plus argument values. The NUMBERS a
/// probe/test produces (ms, bps, loss %) are arguments; the PRODUCT's words (what each check means
/// and the hint) are the resource id. This personalizes the text at exactly one point (<see cref="Render"/>)
/// so the core never composes human prose in one language.</summary>
/// <param name="Key">The resource key (a string-table id); empty for a composite built from <see cref="Parts"/>.</param>
/// <param name="Args">Ordered placeholder values interpolated into the resource template.</param>
/// <param name="Suffix">Literal text appended verbatim (a unit such as " ms", which is not translated).</param>
public sealed record CheckText(
    string Key,
    IReadOnlyList<(string, object?)> Args,
    string Suffix = "")
{
    /// <summary>
    /// Args keep their given order, so placeholders are replaced in that order; a later value can
    /// fill a placeholder that an earlier value's text introduced.
    /// </summary>
    public static CheckText Of(string key, params (string, object?)[] args) => new(key, args);

    /// <summary>
    /// A key with no arguments and a literal unit suffix. Example: Of(key, " ms") renders the key's
    /// template and then appends " ms" unchanged.
    /// </summary>
    public static CheckText Of(string key, string suffix) =>
        new(key, Array.Empty<(string, object?)>(), suffix);

    /// <summary>A sequence of sub-texts joined by a separator.</summary>
    public static CheckText Joined(IReadOnlyList<CheckText> parts, string separator = " · ") =>
        new("", Array.Empty<(string, object?)>()) { Parts = parts, Join = separator };

    /// <summary>Children of a composite (null for a leaf).</summary>
    public IReadOnlyList<CheckText>? Parts { get; init; }

    /// <summary>The separator between <see cref="Parts"/>.</summary>
    public string Join { get; init; } = " · ";

    /// <summary>Render with <paramref name="get"/>: a resource key → template, its <c>{Name}</c> placeholders
    /// replaced by each Arg (recursively rendered).</summary>
    public string Render(Func<string, string> get)
    {
        // A composite ignores Key and Args and renders only its Parts. Its own Suffix goes after
        // the whole joined run, not after each part.
        if (Parts is { } parts)
            return string.Join(Join, parts.Select(p => p.Render(get))) + Suffix;

        // Every placeholder in the template comes from this one lookup, so an unknown key yields
        // whatever get returns for it.
        var template = get(Key);
        // Only exact "{name}" tokens are replaced. A placeholder with no matching Arg stays in the
        // text as written, and a duplicate name replaces every occurrence.
        foreach (var (name, value) in Args)
            template = template.Replace(
                "{" + name + "}",
                value is CheckText nested
                    ? nested.Render(get)
                    : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        // A null value converts to an empty string, so its placeholder is removed rather than left
        // in place.
        return template + Suffix;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // A leaf renders through a lookup that echoes the key, plus "(name=value,...)" when there
        // are args. This gives a readable form that needs no string table.
        if (Parts is not { } parts)
            return Render(k => k + (Args.Count > 0 ? "(" + string.Join(",", Args.Select(a => a.Item1 + "=" + a.Item2)) + ")" : ""));

        // Each part goes through ToString rather than Render, so nested leaves also show their raw
        // keys.
        return string.Join(Join, parts.Select(p => p.ToString())) + Suffix;
    }

    /// <summary>The value bound to placeholder <paramref name="name"/> (null if absent) — for rendering a key.</summary>
    public object? Arg(string name) => Args.FirstOrDefault(a => a.Item1 == name).Item2;
}

/// <summary>The stable resource keys the phone composes its check/test texts from, plus the enumerator the
/// parity gate walks (every key must resolve in every shipped language). Ids, not sentences.</summary>
public static class PhoneCheckTextKeys
{
    /// <summary>
    /// These values are the resource ids that every shipped language must resolve. Renaming one
    /// breaks every translation that uses it.
    /// </summary>
    public const string TimedOut = "ChkTimedOut";
    public const string SipOk = "ChkSipOk";
    public const string SipNoReply = "ChkSipNoReply";
    public const string RegNoAccount = "ChkRegNoAccount";
    public const string DnsFail = "ChkDnsFail";
    public const string TurnOk = "ChkTurnOk";
    public const string TurnFail = "ChkTurnFail";
    public const string TurnNone = "ChkTurnNone";
    public const string TurnTlsOk = "ChkTurnTlsOk";
    public const string TurnOnlyTls = "ChkTurnOnlyTls";
    public const string TurnTlsFail = "ChkTurnTlsFail";
    public const string TurnCloud = "ChkTurnCloud";
    public const string RelayMediaOk = "ChkRelayMediaOk";
    public const string RelayMediaLossy = "ChkRelayMediaLossy";
    public const string RelayMediaOneWay = "ChkRelayMediaOneWay";
    public const string RelayMediaBlocked = "ChkRelayMediaBlocked";
    public const string RelayMediaSkipped = "ChkRelayMediaSkipped";
    public const string RelayMediaRefused = "ChkRelayMediaRefused";
    public const string RelayMediaNoPath = "ChkRelayMediaNoPath";
    /// <summary>The media path: through the relay (UDP/TCP/TLS) or direct.</summary>
    public const string MediaPath = "ChkMediaPath";
    /// <summary>
    /// These keys carry a "SipChk" prefix, while the keys above use "Chk". Each value must stay
    /// exactly as the string tables spell it.
    /// </summary>
    public const string MicNoPermission = "SipChkMicNoPermission";
    public const string MicNoPermissionHint = "SipChkMicNoPermissionHint";
    public const string MicUnavailable = "SipChkMicUnavailable";
    public const string MicBusy = "SipChkMicBusy";
    public const string MicBusyHint = "SipChkMicBusyHint";
    public const string MicSilent = "SipChkMicSilent";
    public const string MicSilentHint = "SipChkMicSilentHint";
    public const string MicOk = "SipChkMicOk";
    public const string MicFailed = "SipChkMicFailed";
    public const string AudioNone = "SipChkAudioNone";
    public const string AudioDetail = "SipChkAudioDetail";
    public const string AudioBtConnected = "SipChkAudioBtConnected";
    public const string AudioWiredConnected = "SipChkAudioWiredConnected";
    public const string MediaNoCall = "SipChkMediaNoCall";
    public const string MediaNoCallHint = "SipChkMediaNoCallHint";
    public const string MediaInfo = "SipChkMediaInfo";
    public const string MediaOneWayRx = "SipChkMediaOneWayRx";
    public const string MediaOneWayRxHint = "SipChkMediaOneWayRxHint";
    public const string MediaOneWayTx = "SipChkMediaOneWayTx";
    public const string MediaOneWayTxHint = "SipChkMediaOneWayTxHint";
    public const string MediaNotEstablished = "SipChkMediaNotEstablished";
    public const string MediaLoss = "SipChkMediaLoss";
    public const string MediaLossHint = "SipChkMediaLossHint";
    public const string MediaOk = "SipChkMediaOk";

    /// <summary>Every key, for the resource-parity gate's enumeration (this set grows with the probes).</summary>
    public static IEnumerable<string> All =>
        typeof(PhoneCheckTextKeys).GetFields()
            .Where(f => f.IsLiteral)
            .Select(f => (string)f.GetRawConstantValue()!)
            .Concat(new[] { "MediaPathDirect", "MediaPathTurnUdp", "MediaPathTurnTcp", "MediaPathTurnTls", "MediaPathUnknown" })
            .Concat(CallTest.Keys);
}
