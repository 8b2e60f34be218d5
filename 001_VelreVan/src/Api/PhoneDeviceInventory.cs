namespace VelreVan.Api;

/// <summary>
/// <c>my.extension.deviceInventory</c> — 端末インベントリ。
/// </summary>
public sealed record PhoneDeviceInventory(
    int Version,
    PhoneInventoryScope Scope,
    long? Rev,
    string GeneratedAt,
    string Timezone,
    PhoneInventorySources Sources,
    PhoneInventoryLimit Limit,
    IReadOnlyList<PhoneInventoryItem> Items);

/// <summary>owner / location / extension の切り口で絞り込んだ端末インベントリの範囲 (<c>scope</c>)。</summary>
public sealed record PhoneInventoryScope(
    string OwnerId,
    string? LocationId,
    string Extension);

/// <summary>端末インベントリ / 登録情報 / 診断 の参照元 health (<c>sources</c>)。</summary>
public sealed record PhoneInventorySources(
    string Inventory = "ok",
    string Registration = "ok",
    string Diagnostics = "ok");

/// <summary>端末インベントリの上限 (<c>limit</c>)。</summary>
/// <param name="Used">返却済み項目数。</param>
/// <param name="Max">返却上限。</param>
/// <param name="Basis">打ち切り判定の根拠 (欠落許容)。</param>
public sealed record PhoneInventoryLimit(
    int Used,
    int Max,
    string? Basis = null);
