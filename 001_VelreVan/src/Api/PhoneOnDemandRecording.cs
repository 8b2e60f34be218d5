/*
 * Immutable records model the phone recording data the API exchanges: a summary holding an
 * optional command outcome, policy and call list, calls that nest their on-demand recording state
 * and policy, and a recording command. Records compare by value, so two instances with equal
 * fields are equal.
 */
using System;
using System.Collections.Generic;

namespace VelreVan.Api;

/// <summary>
/// 录音接口返回的当前按需录音状态。
/// </summary>
public sealed record PhoneOnDemandRecording(
    string State,
    long? SinceMs = null,
    string? Notice = null,
    string? By = null,
    int? Sec = null,
    string? Error = null);

/// <summary>
/// 服务端返回的通话及其录音状态。
/// </summary>
public sealed record PhoneRecordCall(
    string CallId,
    string Direction = "",
    long? StartedAtMs = null,
    string? PeerNumber = null,
    string? PeerName = null,
    string? PeerExtension = null,
    bool PointRecording = false,
    PhoneOnDemandRecording? OnDemand = null,
    PhoneRecordPolicy? Policy = null)
{
    /// <summary>
    /// These line and ring-group properties sit outside the positional list, so they are set only
    /// through object initializers or with-expressions and are left out of the constructor and
    /// Deconstruct, yet still count in equality.
    /// </summary>
    public string? LineLabel { get; init; }

    public string? LineId { get; init; }

    public string? RingGroupExtension { get; init; }

    public string? RingGroupName { get; init; }
}

/// <summary>
/// 录音指令的执行结果。
/// </summary>
public sealed record PhoneRecordCommandOutcome(string Id, string State, string? Error = null);

/// <summary>
/// 本机录音摘要。
/// </summary>
public sealed record PhoneMyRecord(
    PhoneRecordCommandOutcome? Command = null,
    PhoneRecordPolicy? Policy = null,
    IReadOnlyList<PhoneRecordCall>? Calls = null)
{
    /// <summary>空列表便于界面直接枚举。</summary>
    public IReadOnlyList<PhoneRecordCall> CallList => Calls ?? Array.Empty<PhoneRecordCall>();
}

/// <summary>
/// 录音指令。
/// </summary>
public sealed record PhoneRecordCommand(string? CallId = null, string? CommandId = null, string? Notice = null)
{
    /// <summary>
    /// Declaring CommandId explicitly replaces the generated property, and the initializer copies
    /// the constructor argument so it still behaves like a positional value.
    /// </summary>
    public string? CommandId { get; init; } = CommandId;
}
