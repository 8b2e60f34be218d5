namespace VelreVan.Intercom;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Языки для домофона: мой, гостя у стойки и язык устройства.</summary>
public static class IntercomDeviceLang
{
  /// <summary>Код «язык не определён».</summary>
  public const string Auto = "auto";

  /// <summary>Фолбэк: язык UI по умолчанию.</summary>
  public const string Fallback = "en";

  /// <summary>Тег локали → код языка из каталога перевода: сперва как локаль UI, затем как код.
  /// Пустое или неизвестное → null.</summary>
  public static string LangForTag(string tag)
  {
    // A whitespace-only tag gives null. A UI-locale match takes precedence over a direct code
    // match.
    return string.IsNullOrWhiteSpace(tag) ? null
      : VelreVan.CallTranslate.CallTranslateLanguages.ForUiLocale(tag)?.Code ?? VelreVan.CallTranslate.CallTranslateLanguages.ByCode(tag)?.Code;
  }

  /// <summary>Первый тег, для которого нашёлся язык; иначе <c>fallback</c>.</summary>
  public static string Pick(IEnumerable<string> tags, string fallback)
  {
    // A null sequence is treated as empty and returns the fallback.
    foreach (var t in tags ?? [])
    {
      var l = LangForTag(t);
      if (l != null) return l;
    }
    return fallback;
  }

  /// <summary>Мой язык. Личный явно выбранный — <b>всегда</b> выше устройства, затем язык UI,
  /// затем фолбэк.</summary>
  public static IntercomMyLang MyLang(string personalLang, IEnumerable<string> deviceTags, string uiLocale)
  {
    var own = LangForTag(personalLang);
    if (own != null) return new IntercomMyLang(own, "personal", null);
    // The null fallback lets a device miss fall through to the UI locale instead of stopping at
    // the default.
    var dev = Pick(deviceTags, null);
    if (dev != null) return new IntercomMyLang(dev, "browser", dev);
    var ui = LangForTag(uiLocale);
    if (ui != null) return new IntercomMyLang(ui, "ui", ui);
    return new IntercomMyLang(Fallback, "fallback", Fallback);
  }

  /// <summary>Язык гостя и уверенность в нём. Источники по убыванию доверия: язык точки по умолчанию,
  /// язык устройства, <c>auto</c>. <c>expected</c> — ожидаемый, а не подтверждённый язык.</summary>
  public static IntercomStandGuestLang StandGuest(string pointDefault, IEnumerable<string> deviceTags, string staffLang)
  {
    var catalog = IntercomLang.Catalog;
    // The point default wins even when it equals the staff language. The staff check applies only
    // to the device language.
    var explicitLang = IntercomGuestLangs.CatalogLang(pointDefault, catalog);
    if (explicitLang != null)
      return new IntercomStandGuestLang(explicitLang, "default", "expected");
    var dev = IntercomGuestLangs.CatalogLang(Pick(deviceTags, null), catalog);
    // Язык устройства, совпадающий с языком персонала, гостю не назначаем.
    if (dev != null && dev != IntercomGuestLangs.CatalogLang(staffLang, catalog))
      return new IntercomStandGuestLang(dev, "device", "expected");
    // With no usable source, the confidence is null rather than "expected".
    return new IntercomStandGuestLang(Auto, "none", null);
  }

  /// <summary>Языки устройства в порядке убывания, без повторов; первый подходящий и есть «язык телефона».</summary>
  public static IReadOnlyList<string> DeviceTags()
  {
    var tags = new List<string>();
    // Empty names, such as the invariant culture's, are skipped. Repeats are dropped, so each tag
    // keeps its first, highest-priority place.
    void add(string t) { if (!string.IsNullOrEmpty(t) && !tags.Contains(t)) tags.Add(t); }
    // If a culture lookup throws, the tags gathered so far are kept and LANG is still read.
    try
    {
      // Сначала язык системы, затем язык UI и культура процесса.
      add(CultureInfo.InstalledUICulture.Name);
      add(CultureInfo.CurrentUICulture.Name);
      add(CultureInfo.CurrentCulture.Name);
    }
    catch (CultureNotFoundException) { }
    var lang = Environment.GetEnvironmentVariable("LANG");
    // C and POSIX name no language, so they are skipped. Any other LANG value is added as is and
    // comes last.
    if (!string.IsNullOrEmpty(lang) && lang != "C" && lang != "POSIX") add(lang);
    return tags;
  }
}

/// <summary>Оффер включения домофона из снимка статуса: можно ли включить, что нужно подтвердить
/// и месячный лимит в долларах.</summary>
public sealed record IntercomEnableOffer(
  bool Can,
  IReadOnlyList<string> Needs,
  double? MonthlyCapUsd)
{
  /// <summary>Нужно ли согласие на RU: в <c>needs</c> есть <see cref="IntercomEnable.AllowRu"/>.</summary>
  public bool NeedsConsent => Needs.Contains(IntercomEnable.AllowRu);

  /// <summary>Равенство по содержимому <c>needs</c>, а не по ссылке на список.</summary>
  public bool Equals(IntercomEnableOffer o) =>
    o is not null && Can == o.Can && MonthlyCapUsd == o.MonthlyCapUsd && Needs.SequenceEqual(o.Needs);

  /// <summary>
  /// The hash uses only the needs count, so records that Equals treats as equal always share a hash
  /// even though the list itself is compared by content.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(Can, MonthlyCapUsd, Needs.Count);

  /// <summary>Разбор из снимка статуса; не объект → null. <c>can</c> берётся как «не false», а не «true»:
  /// без поля включение считается доступным.</summary>
  public static IntercomEnableOffer Parse(System.Text.Json.JsonElement e)
  {
    if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
    var needs = new List<string>();
    if (e.TryGetProperty("needs", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Array)
      foreach (var v in n.EnumerateArray())
        if (v.ValueKind == System.Text.Json.JsonValueKind.String) { var s = v.GetString(); if (!string.IsNullOrEmpty(s)) needs.Add(s); }
    // Any value other than JSON false, such as null, 0 or a string, also counts as allowed.
    var can = !e.TryGetProperty("can", out var c) || c.ValueKind != System.Text.Json.JsonValueKind.False;
    // A cap sent as a string rather than a number is treated as absent.
    var cap = e.TryGetProperty("monthlyCapUsd", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.Number ? k.GetDouble() : (double?)null;
    return new IntercomEnableOffer(can, needs, cap);
  }
}

/// <summary>Тело запроса включения, проверка перед отправкой и тексты результата.</summary>
public static class IntercomEnable
{
  /// <summary>Ключ согласия на RU: в <c>needs</c> и в теле запроса.</summary>
  public const string AllowRu = "allowRu";
  /// <summary>Ключ связки в теле запроса.</summary>
  public const string Intercom = "intercom";
  /// <summary>Ключ вебгостя: присутствует в связке → подключить и гостей.</summary>
  public const string Guest = "guest";

  /// <summary>Можно ли отправлять: оффер разрешает включение, и согласие на RU дано, если оно нужно.</summary>
  public static bool CanSubmit(IntercomEnableOffer offer, bool ruConsent) => offer != null && offer.Can && (!offer.NeedsConsent || ruConsent);

  /// <summary>Тело включения: связка <see cref="Intercom"/> с <c>enabled</c> (и вложенным
  /// <see cref="Guest"/>, если нужен гость); <see cref="AllowRu"/> и <c>ruConsent</c> — только если
  /// RU нужен и согласие дано.</summary>
  public static System.Text.Json.Nodes.JsonObject Body(IReadOnlyList<string> needs, bool ruConsent = false)
  {
    var b = new System.Text.Json.Nodes.JsonObject();
    // A guest need alone still produces the intercom link. For example, needs ["guest"] yields
    // intercom {enabled: true, guest {enabled: true}}.
    if (needs.Contains(Intercom) || needs.Contains(Guest))
    {
      var link = new System.Text.Json.Nodes.JsonObject { ["enabled"] = true };
      if (needs.Contains(Guest)) link[Guest] = new System.Text.Json.Nodes.JsonObject { ["enabled"] = true };
      b[Intercom] = link;
    }
    // Both consent keys are written together. Consent given without the need adds nothing to the
    // body.
    if (needs.Contains(AllowRu) && ruConsent) { b[AllowRu] = true; b["ruConsent"] = true; }
    return b;
  }

  /// <summary>Сумма без хвоста «.00» и с точкой независимо от культуры: <c>$3</c>, <c>$3.50</c>.</summary>
  public static string FmtUsd(double v)
    => v % 1 == 0 ? "$" + ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                  : "$" + v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>Ключ текста ошибки включения по HTTP-статусу и коду тела: 403 по правам →
  /// «попросите владельца», иначе общая ошибка.</summary>
  public static string ErrorKey(int status, string code) =>
    status == 403 && (code == "owner_only" || code == "forbidden" || code == "section_readonly" || code == "sip_owner_only") ? "ctrIsOffAskOwner" : "ctrIsEnableFailed";
}

/// <summary>Чем чинить включённый, но не работающий домофон. <c>None</c> — ссылки на починку нет.</summary>
public enum IntercomFix { None, TopUp, Settings, SetAddress, Retry }

/// <summary>Карточка проблемы во вкладке «Домофон»: ключ текста, вид починки и ключ кнопки починки.</summary>
public sealed record IntercomIssueCard(string TextKey, IntercomFix Fix, string FixKey)
{
  /// <summary>Причина → карточка: владельцу — с починкой, сотруднику — без; неизвестная причина →
  /// «недоступно» с повтором.</summary>
  public static IntercomIssueCard Of(string reason, bool owner) => reason switch
  {
    "no_balance" => owner
      ? new("ctrWhyNoBalance", IntercomFix.TopUp, "ctrFixTopUp")
      : new("ctrIsNoBalanceStaff", IntercomFix.None, null),
    "cap_reached" => owner
      ? new("ctrWhyCapReached", IntercomFix.Settings, "ctrIsSettings")
      : new("ctrIsCapStaff", IntercomFix.None, null),
    "location" => new("ctrIcWhyRegion", IntercomFix.None, null),
    "intercom_off" or "cloud" => new("ctrIsOffAskOwner", IntercomFix.None, null),
    _ => new("ctrUnavailable", IntercomFix.Retry, "ctrRetry"),
  };

  /// <summary>Причина голоса гостя → карточка. Общие причины (<c>no_balance</c>,
  /// <c>cap_reached</c>, <c>location</c>) решает <see cref="Of"/>. <c>no_public_address</c> — нет
  /// публичного адреса: владельцу — ссылка на адрес. <c>rate_limited</c> — чинить нечего.</summary>
  public static IntercomIssueCard OfGuest(string reason, bool owner) => reason switch
  {
    "no_public_address" => owner
      ? new("ctrIsNoAddressOwner", IntercomFix.SetAddress, "ctrIsFixSetAddress")
      : new("ctrIsNoAddressStaff", IntercomFix.None, null),
    "rate_limited" => new("ctrIcGuestWhyLimit", IntercomFix.None, null),
    "guest_off" => new("ctrIsOffAskOwner", IntercomFix.None, null),
    "no_balance" or "cap_reached" or "location" => Of(reason, owner),
    _ => new("ctrUnavailable", IntercomFix.Retry, "ctrRetry"),
  };
}

/// <summary>Ссылки на кабинет из вкладки домофона: <c>{adminBase}/{lang}{path}</c>. Биллинг —
/// отдельной страницей, настройки и параметры адреса — модалами <c>?modal=</c>.</summary>
public static class IntercomAdmin
{
  public const string PathBilling = "/billing/";
  public const string PathSettings = "/intercom/?modal=icom-settings";
  /// <summary>Карточка адреса с параметрами локации; без id — список адресов.</summary>
  public static string PathLocation(string locationId) => string.IsNullOrEmpty(locationId)
    ? "/locations/" : "/locations/?modal=location~" + Uri.EscapeDataString(locationId);

  /// <summary>
  /// Retry and None have no admin page.
  /// </summary>
  public static string PathOf(IntercomFix fix, string locationId) => fix switch
  {
    IntercomFix.TopUp => PathBilling,
    IntercomFix.Settings => PathSettings,
    IntercomFix.SetAddress => PathLocation(locationId),
    _ => null,
  };

  /// <summary>
  /// Both adminBase and path must be non-null. PathOf gives null for None and Retry, so check for
  /// that before building a link. Example: base "x/", empty lang and path "billing/" give
  /// "x/en/billing/".
  /// </summary>
  public static string Url(string adminBase, string lang, string path) =>
    adminBase.TrimEnd('/') + "/" + (string.IsNullOrEmpty(lang) ? "en" : lang)
      + (path.StartsWith('/') ? path : "/" + path);
}

/// <summary>Вид предложения в журнале разговора: зафиксировать язык или вернуть прежний.</summary>
public enum LangOfferKind { Switch, Same }

/// <summary>Предложение смены языка в журнале разговора.</summary>
public sealed record LangLockOffer(string Id, LangOfferKind Kind, string Lang, string From, long At, bool Collapsed);
/// <summary>Уведомление о смене языка: вид, язык и прежний язык.</summary>
public sealed record LangLockNotice(string Kind, string Lang, string Prev);
/// <summary>Кандидат языка со счётчиками финальных фраз и слов.</summary>
public sealed record LangLockCandidate(string Lang, int Finals, int Words);
