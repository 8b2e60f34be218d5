using VelreVan.Api;

namespace VelreVan.NumberCard;

/// <summary>可缓存的完整客户卡。
/// FetchedAt 同存：快照时间标签的来源。
/// Items（追页累计）不在其中。</summary>
public sealed record NumberCardCopy(PhoneNumberCard Card, long FetchedAt);
