using System.Collections.Generic;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// Wall 显示布局的可渲染视图：状态、陈旧标志、数据年龄、日期与时区、
/// KPI tile 列表与队行。
/// </summary>
public sealed record WallScreenView(
    BoardStatus Status,
    bool Stale,
    long? DataAgeSec,
    string? Day,
    string? Tz,
    IReadOnlyList<WallTileView> Tiles,
    IReadOnlyList<WallQueueView> Queues,
    string? Error);

/// <summary>一格 KPI：值 + 色调。</summary>
public sealed record WallTileView(PhoneSsWallTile Tile, WallValue Value, WallTone Tone);

/// <summary>TV 队行：多项指标折在一行；无实时数据时实时项为未知。</summary>
public sealed record WallQueueView(
    string GroupExtension,
    string Name,
    WallValue Waiting,
    WallValue LongestWait,
    WallValue Ready,
    WallValue Missed,
    WallValue Answered,
    WallValue Abandoned,
    WallValue Sl,
    WallValue Asa,
    WallValue Csat,
    WallTone WaitingTone,
    WallTone LongestTone,
    WallTone ReadyTone);
