using System.Globalization;

namespace VelreVan.UiModel;

/// <summary>Персональные настройки UI — эквивалент PhoneUiPrefsDto (phone.dto.contract).</summary>
public sealed record PhoneUiPrefs(
    PhoneUiPreset Preset,
    IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> Overrides,
    PhoneUiSaved? Saved = null,
    PhoneUiSize Size = PhoneUiSize.Normal,
    PhoneUiTheme Theme = PhoneUiTheme.System,
    PhoneTab StartTab = PhoneTab.Home,
    PhoneUiScale Scale = PhoneUiScale.P100)
{
    /// <summary>
    /// Настройки пресета без персональных изменений: размер normal, тема system,
    /// начальная вкладка — главная, масштаб 100.
    /// </summary>
    public PhoneUiPrefs(PhoneUiPreset preset)
        : this(preset, Empty)
    {
    }

    /// <summary>
    /// Customized means at least one override is present. Every write and every decode path goes
    /// through Normalize, so an override equal to the preset default is never stored. After
    /// toggling a value back to its default, the record counts as not customized again.
    /// </summary>
    public bool IsCustomized => Overrides.Count > 0;

    /// <summary>Эффективное состояние элемента: значение override либо дефолт пресета.</summary>
    public PhoneUiSetting Setting(PhoneUiElement element)
    {
        // Limit always comes from the preset default, because an override carries no Limit.
        // Elements without a control ignore any stored override, even if the map was built by
        // hand.
        var def = PhoneUiElements.Default(element, Preset);
        var raw = PhoneUiElements.Control(element) == PhoneUiControl.Fixed
            ? null
            : Overrides.GetValueOrDefault(element);
        // On and Mode fall back to the default one by one. A toggle override has only On and a
        // mode override has only Mode, so the other field comes from the preset.
        var on = raw?.On ?? def.On;
        var mode = raw?.Mode ?? def.Mode;
        return new PhoneUiSetting(on, def.Limit, mode);
    }

    /// <summary>
    /// Видимость элемента: настройка включена, доступ разрешён (allowed)
    /// и функция поддерживается (supported).
    /// </summary>
    public bool Visible(PhoneUiElement element, bool allowed = true, bool supported = true) =>
        Setting(element).On && allowed && supported;

    /// <summary>Смена пресета.</summary>
    /// <remarks>
    /// При наличии персональных настроек они попадают в Saved (заменяя прежние),
    /// оверрайды сбрасываются; таб, размер, тема и масштаб сохраняются.
    /// </remarks>
    public PhoneUiPrefs SelectPreset(PhoneUiPreset p) =>
        this with
        {
            Saved = IsCustomized ? new PhoneUiSaved(Preset, Overrides) : Saved,
            Preset = p,
            Overrides = Empty,
        };

    /// <summary>Тумблер: только для элементов с тумблером, иначе без изменений.</summary>
    public PhoneUiPrefs SetToggle(PhoneUiElement element, bool on)
    {
        // For a non-toggle element the same instance is returned. Callers can compare by reference
        // to see that nothing changed.
        if (PhoneUiElements.Control(element) != PhoneUiControl.Toggle)
            return this;
        return WithOverride(element, new PhoneUiOverride(On: on));
    }

    /// <summary>Режим: mode ∉ Elements.Modes(element) — без изменений.</summary>
    public PhoneUiPrefs SetMode(PhoneUiElement element, PhoneUiMode mode)
    {
        // A mode outside Modes(element) is rejected here and again in Normalize. This keeps a
        // stored mode within the element's allowed set.
        if (PhoneUiElements.Control(element) != PhoneUiControl.Mode ||
            !PhoneUiElements.Modes(element).Contains(mode))
            return this;
        return WithOverride(element, new PhoneUiOverride(Mode: mode));
    }

    /// <summary>Сбросить: равносильно повторному выбору пресета.</summary>
    public PhoneUiPrefs ResetToPreset() => SelectPreset(Preset);

    /// <summary>
    /// Вернуть сохранённое: пресет и оверрайды из Saved;
    /// без сохранённого — без изменений.
    /// </summary>
    public PhoneUiPrefs RestoreSaved()
    {
        var s = Saved;
        // The snapshot stays in Saved after restoring, so it can be restored again. Size, theme,
        // tab and scale are left unchanged. The saved overrides are used as stored, without being
        // normalized again against their preset.
        return s is null ? this : this with { Preset = s.Preset, Overrides = s.Overrides };
    }

    private PhoneUiPrefs WithOverride(PhoneUiElement element, PhoneUiOverride value)
    {
        // The dictionary is copied so the previous record, which shares Overrides, is not changed.
        var dict = new Dictionary<PhoneUiElement, PhoneUiOverride>(Overrides);
        // An override that normalizes to null removes the entry. Setting a value equal to the
        // preset default therefore clears the override instead of storing it.
        var normal = Normalize(Preset, element, value);
        if (normal is not null)
            dict[element] = normal;
        else
            dict.Remove(element);
        return this with { Overrides = dict };
    }

    // ---------- DTO (phone.dto.contract) ----------

    public const string KVersion = "v";
    /// <summary>
    /// These key strings form the stored format. Renaming any of them makes older maps decode to
    /// defaults or fall back to the Simple preset.
    /// </summary>
    public const string KPreset = "preset";
    public const string KSize = "size";
    public const string KTheme = "theme";
    public const string KScale = "scale";
    public const string KStart = "start";
    public const string KSavedPreset = "saved.preset";
    /// <summary>
    /// The saved.el. prefix does not start with el., so the two prefix families never collide, and
    /// a bare el.-prefixed key is never read as a saved one.
    /// </summary>
    public const string PEl = "el.";
    public const string PSavedEl = "saved.el.";

    internal static readonly IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> Empty =
        new Dictionary<PhoneUiElement, PhoneUiOverride>();

    /// <summary>
    /// Карта ключ→значение: v — версия схемы (PrefsSchemaVersion);
    /// preset/size/theme/scale/start — идентификаторы; el.* — оверрайды
    /// (код режима или 1/0); saved.* — сохранённый снимок.
    /// </summary>
    public IReadOnlyDictionary<string, string> Encode()
    {
        // The version is written with the invariant culture so that Decode's ASCII-digit check
        // accepts it under any locale.
        var o = new Dictionary<string, string>
        {
            [KVersion] = PhoneUiModel.PrefsSchemaVersion.ToString(CultureInfo.InvariantCulture),
            [KPreset] = PhoneUiPresets.Id(Preset),
            [KSize] = PhoneUiSizes.Id(Size),
            [KTheme] = PhoneUiThemes.Id(Theme),
            [KScale] = PhoneUiScales.Id(Scale),
            [KStart] = PhoneTabs.Id(StartTab),
        };
        Put(o, PEl, Overrides);
        // The saved preset is written only when Saved exists. Decode uses the presence of
        // saved.preset to rebuild Saved. Without that key, any saved.el. keys are ignored.
        if (Saved is { } s)
        {
            o[KSavedPreset] = PhoneUiPresets.Id(s.Preset);
            Put(o, PSavedEl, s.Overrides);
        }
        return o;
    }

    private static void Put(
        Dictionary<string, string> o,
        string prefix,
        IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> overrides)
    {
        // A mode override is written as its mode id. Otherwise the value is "1" or "0", and an On
        // of null is written as "0". Normalize always sets exactly one of the two fields.
        foreach (var (el, v) in overrides)
            o[prefix + PhoneUiElements.Id(el)] = v.Mode is { } m
                ? PhoneUiModes.Id(m)
                : (v.On ?? false ? "1" : "0");
    }

    /// <summary>null — пустая карта; без версии-числа или без известного пресета — Fallback.</summary>
    public static PhoneUiPrefs? Decode(IReadOnlyDictionary<string, string> map)
    {
        // An empty map means there is nothing stored, and this is reported as null rather than
        // Fallback. A map without a "v" key is accepted. Only a "v" that is present but empty or
        // non-numeric is rejected. The number's value itself is not compared with
        // PrefsSchemaVersion.
        if (map.Count == 0)
            return null;
        // v — целое десятичное: нецифровое / пустое — Fallback
        if (map.TryGetValue(KVersion, out var v) && (v.Length == 0 || !v.All(char.IsAsciiDigit)))
            return Fallback();
        // An unknown or missing preset makes the whole record invalid. An unknown size, theme, tab
        // or scale falls back to its default one field at a time.
        if (PhoneUiPresets.Of(map.GetValueOrDefault(KPreset)) is not { } p)
            return Fallback();
        // An unknown saved.preset silently drops the snapshot and does not trigger Fallback.
        var savedPreset = PhoneUiPresets.Of(map.GetValueOrDefault(KSavedPreset));
        return new PhoneUiPrefs(
            p,
            DecodeOverrides(map, PEl, p),
            savedPreset is { } sp
                ? new PhoneUiSaved(sp, DecodeOverrides(map, PSavedEl, sp))
                : null,
            PhoneUiSizes.Of(map.GetValueOrDefault(KSize)) ?? PhoneUiSize.Normal,
            PhoneUiThemes.Of(map.GetValueOrDefault(KTheme)) ?? PhoneUiTheme.System,
            PhoneTabs.Of(map.GetValueOrDefault(KStart)) ?? PhoneTab.Home,
            PhoneUiScales.Of(map.GetValueOrDefault(KScale)) ?? PhoneUiScale.P100);
    }

    /// <summary>Невалидный префс — настройки пресета Simple.</summary>
    public static PhoneUiPrefs Fallback() => new(PhoneUiPreset.Simple);

    /// <summary>
    /// Первый вход: пресет и начальная вкладка роли; размер normal,
    /// тема system, масштаб 100.
    /// </summary>
    public static PhoneUiPrefs Initial(PhoneUiRole role) =>
        new(PhoneUiRoles.Preset(role),
            Empty,
            null,
            PhoneUiSize.Normal,
            PhoneUiTheme.System,
            PhoneUiRoles.StartTab(role),
            PhoneUiScale.P100);

    /// <summary>
    /// The loop walks the known elements and does not walk the map keys. Unknown or foreign keys
    /// are skipped. Any value that is not "1", "0" or a known mode for the element's control type
    /// is dropped.
    /// </summary>
    private static IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> DecodeOverrides(
        IReadOnlyDictionary<string, string> map,
        string prefix,
        PhoneUiPreset preset)
    {
        var o = new Dictionary<PhoneUiElement, PhoneUiOverride>();
        foreach (var el in Enum.GetValues<PhoneUiElement>())
        {
            if (!map.TryGetValue(prefix + PhoneUiElements.Id(el), out var v))
                continue;
            PhoneUiOverride? raw =
                PhoneUiElements.Control(el) switch
                {
                    PhoneUiControl.Toggle when v is "1" or "0" =>
                        new PhoneUiOverride(On: v == "1"),
                    PhoneUiControl.Mode when PhoneUiModes.Of(v) is { } m =>
                        new PhoneUiOverride(Mode: m),
                    _ => null,
                };
            // Stored values are normalized again against the decoded preset. An override that now
            // equals the default, for example after preset defaults changed, is dropped, which
            // keeps IsCustomized accurate.
            if (raw is not null && Normalize(preset, el, raw) is { } n)
                o[el] = n;
        }
        return o;
    }

    /// <summary>
    /// Приведение override-а к канону: элемент без управления, значение,
    /// равное дефолту пресета, или режим вне допустимых — null.
    /// </summary>
    private static PhoneUiOverride? Normalize(PhoneUiPreset preset, PhoneUiElement e, PhoneUiOverride v)
    {
        // The default depends on the preset. The same override can be meaningful under one preset
        // and redundant under another, which is why Normalize takes the preset as a parameter.
        var def = PhoneUiElements.Default(e, preset);
        return PhoneUiElements.Control(e) switch
        {
            PhoneUiControl.Toggle =>
                v.On is { } b && b != def.On ? new PhoneUiOverride(On: b) : null,
            PhoneUiControl.Mode =>
                v.Mode is { } m && PhoneUiElements.Modes(e).Contains(m) && m != def.Mode
                    ? new PhoneUiOverride(Mode: m)
                    : null,
            _ => null,
        };
    }

    /// <summary>
    /// This replaces the record's generated equality. Overrides are compared entry by entry. Saved
    /// relies on PhoneUiSaved's own equality.
    /// </summary>
    public bool Equals(PhoneUiPrefs? other) =>
        other is not null &&
        Preset == other.Preset &&
        Size == other.Size &&
        Theme == other.Theme &&
        StartTab == other.StartTab &&
        Scale == other.Scale &&
        SameOverrides(Overrides, other.Overrides) &&
        Equals(Saved, other.Saved);

    /// <summary>
    /// The hash includes only the override count, not the contents. This matches SameOverrides,
    /// because equal records always have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Preset, Size, Theme, StartTab, Scale, Overrides.Count, Saved);

    // Поэлементное сравнение оверрайдов: равенство записи сравнило бы словари по ссылке.
    internal static bool SameOverrides(
        IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> a,
        IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);
}
