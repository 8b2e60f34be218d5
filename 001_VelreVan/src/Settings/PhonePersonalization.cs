using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;
using VelreVan.CallTranslate;
using VelreVan.UiModel;

namespace VelreVan.Settings;

/// <summary>
/// Paměť překladu držená per-person (Sub jako klíč): vlastní jazyk a
/// naposled použité jazyky. Bez přihlášení (Sub = null) se čte prázdno
/// a nic se nezapisuje.
/// </summary>
public sealed class PrefsTranslateMemory : ITranslateMemory
{
    private PhonePrefs prefs;
    private Func<string?> sub;

    public PrefsTranslateMemory(PhonePrefs prefs, Func<string?> sub)
    { this.prefs = prefs; this.sub = sub; }

    public string? MyLang
    {
        // The subject is read on every access, so after the user changes, reads and writes go to
        // the new person without rebuilding this object.
        get { var s = sub(); return s is null ? null : prefs.TranslateMyLang(s); }
        // Setting null is ignored, so the stored language cannot be cleared through this property.
        set { var s = sub(); if (s is not null && value is not null) prefs.SetTranslateMyLang(s, value); }
    }

    public IReadOnlyList<string> Recent
    {
        get { var s = sub(); return s is null ? Array.Empty<string>() : prefs.TranslateRecent(s); }
        set { var s = sub(); if (s is not null) prefs.SetTranslateRecent(s, value); }
    }
}

/// <summary>
/// Role přihlášeného účtu → role uživatelského rozhraní telefonu.
/// </summary>
public static class PhoneRoles
{
    /// <summary>Role `phone` = sdílené zařízení, vlastník = Owner.
    /// Jinak rozhodují sekce role (některá operátorská → Operator),
    /// a bez sekcí přednastavená role. Bez session = Unknown.
    /// </summary>
    public static PhoneUiRole RoleOf(PhoneStaffMe? me)
    {
        if (me is null) return PhoneUiRole.Unknown;
        // Checked before IsOwner, so an owner account with the phone role still gets the
        // shared-device interface.
        if (me.RoleId == "phone" || me.Role == "phone")
            return PhoneUiRole.SharedDevice; // anonymní BYOD (before owner/staff)
        if (me.IsOwner) return PhoneUiRole.Owner;
        var roleSections = me.RoleSections;
        // An empty section list counts as no sections, so such an account falls back to its preset
        // role instead of always becoming Staff.
        var sections = roleSections is not null
                       && (roleSections.Count > 0 || me.RoleId == "phone")
            ? roleSections : null;
        var operates = sections is null
            ? OperatorPresetRoles.Contains(me.RoleId is not null
                  && PresetRoles.Contains(me.RoleId)
                      ? me.RoleId : me.Role)
            : sections.Any(OperatorSections.Contains);
        return operates ? PhoneUiRole.Operator : PhoneUiRole.Staff;
    }

    public static readonly IReadOnlySet<string> OperatorSections =
        new HashSet<string>
            { "calls", "call-assist", "telephony", "secretary" };

    public static readonly IReadOnlySet<string> OperatorPresetRoles =
        new HashSet<string>
            { "hr", "consultant", "b2b-sales", "receptionist",
              "school-admin", "support" };

    /// <summary>Přednastavené role; jen známé RoleId má přednost před
    /// textovou rolí.</summary>
    public static readonly IReadOnlySet<string> PresetRoles =
        new HashSet<string>
            { "manager", "waiter", "cook", "courier", "master", "admin",
              "cashier", "seller", "host", "bartender", "accountant",
              "purchaser", "stockman", "hr", "marketer", "payroll-clerk",
              "reputation-manager", "kb-editor", "line-server", "consultant",
              "blog-author", "b2b-sales", "receptionist", "housekeeper",
              "housekeeping-supervisor", "night-auditor", "doctor",
              "instructor", "teacher", "school-admin", "support", "tech",
              "pickup-operator", "phone" };
}

// ----- desktop okno: rozvržení -----
//
// Velikost okna řídí tvar telefonu: výchozí okno = telefon + okraj,
// minimum = jedna stopa bez oříznutí, nikdy větší než pracovní plocha.

/// <summary>Obdélník okna nebo plochy v pixelech.</summary>
public readonly record struct WinRect(
    double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}

public readonly record struct SavedWindow(WinRect Bounds, bool Maximized);

public static class PhoneWindowLayout
{
    public const double PhoneWidth = 412d;
    public const double PhoneHeight = 860d;
    public const double MinPhoneWidth = 344d;
    public const double MinPhoneHeight = 600d;
    public const double MaxPhoneHeight = 960d;
    public const double Gap = 8d;
    public const double MinWindowWidth = 360d;
    public const double MinWindowHeight = 616d;
    public const double MaxWindowWidth = 428d;
    public const double MaxWindowHeight = 976d;

    public static (double W, double H) DefaultSize(WinRect workArea)
    {
        // Nikdy větší než pracovní plocha (malý notebook/tablet).
        var width = Math.Min(MaxWindowWidth, workArea.Width);
        // 876 is the phone height plus the 16 px margin. With a 1920×1080 work area the result is
        // 428×876. With a 400×600 area the height is first 584 and is then raised to 600.
        var height = Math.Min(876d, workArea.Height - 16d);
        // Ne menší než minimum okna, pokud na to plocha stačí.
        return (Math.Max(width, Math.Min(MinWindowWidth, workArea.Width)),
                Math.Max(height, Math.Min(MinWindowHeight, workArea.Height)));
    }

    /// <summary>Minimum nikdy nepřesahuje plochu (malý monitor).</summary>
    public static (double W, double H) MinSize(WinRect workArea) =>
        (Math.Min(MinWindowWidth, workArea.Width),
         Math.Min(MinWindowHeight, workArea.Height));

    /// <summary>Velikost telefonu uvnitř okna (okraj 16 px).</summary>
    public static (double W, double H) Corpus(double width,
                                              double height)
        => (Math.Max(0d, Math.Min(PhoneWidth, width - 16d)),
            Math.Max(0d, Math.Min(MaxPhoneHeight, height - 16d)));

    public static WinRect Zoomed(WinRect current, WinRect workArea)
    {
        // Max = největší okno, které se vejde na plochu; vodorovně
        // kolem současného středu, svisle na střed plochy.
        var width = Math.Min(MaxWindowWidth, workArea.Width);
        var height = Math.Min(MaxWindowHeight, workArea.Height);

        // The window keeps its horizontal centre, then is clamped so it never leaves the work area
        // sideways.
        var left = current.Left + (current.Width - width) / 2d;
        left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - width));

        return new WinRect(left, workArea.Top + (workArea.Height - height) / 2d,
            width, height);
    }

    public static bool IsZoomed(WinRect current, WinRect workArea)
    {
        var zoomed = Zoomed(current, workArea);

        // A 2 px tolerance absorbs rounding from Encode and from the window system, so a restored
        // maximized window still counts as zoomed.
        return Math.Abs(zoomed.Left - current.Left) <= 2d
            && Math.Abs(zoomed.Top - current.Top) <= 2d
            && Math.Abs(zoomed.Width - current.Width) <= 2d
            && Math.Abs(zoomed.Height - current.Height) <= 2d;
    }

    /// <summary>Obnova: jen pokud horní pruh okna (40 px) protíná
    /// některý monitor aspoň 64×24; jinak null = výchozí.</summary>
    public static WinRect? Restore(SavedWindow? saved,
                                   IReadOnlyList<WinRect> monitors)
    {
        if (saved is not { } s || monitors.Count == 0)
            return null;
        var b = s.Bounds;
        // Příliš malé nebo poškozené uložené okno se neobnovuje.
        if (!(b.Width >= MinWindowWidth - 1d) || !(b.Height >= MinWindowHeight - 1d)
            || double.IsNaN(b.Left) || double.IsNaN(b.Top))
        {
            return null;
        }

        // The first monitor that the title bar reaches wins, so the window is sized against that
        // monitor.
        foreach (var monitor in monitors)
        {
            var titleBar = new WinRect(b.Left, b.Top, b.Width, 40d);
            var overlapWidth = Math.Min(titleBar.Right, monitor.Right)
                               - Math.Max(titleBar.Left, monitor.Left);
            var overlapHeight = Math.Min(titleBar.Bottom, monitor.Bottom)
                                - Math.Max(titleBar.Top, monitor.Top);

            // The title bar must stay grabbable: at least 64×24 px of it has to lie on the
            // monitor.
            if (overlapWidth >= 64d && overlapHeight >= 24d)
            {
                // Velikost se omezí stropem okna i velikostí monitoru,
                // šířka zůstává vystředěná kolem původního okna.
                var width = Math.Min(Math.Min(b.Width, MaxWindowWidth),
                                     monitor.Width);
                // Top is kept and Left shifts by half of the width reduction. For example, width
                // 500 at Left 100 becomes 428 at Left 136.
                var clamped = b with
                {
                    Left = b.Left + (b.Width - width) / 2d,
                    Width = width,
                    Height = Math.Min(Math.Min(b.Height, MaxWindowHeight),
                                      monitor.Height),
                };

                return clamped;
            }
        }

        return null;
    }

    /// <summary>Persist formát: `left,top,width,height[,max]`, čísla
    /// zaokrouhlená, invariantní kultura.</summary>
    public static string Encode(SavedWindow w)
    {
        var (left, top, width, height) = w.Bounds;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture keeps the decimal separator from clashing with the comma used
        // between fields. Values are whole pixels after rounding.
        var s = string.Join(',',
            new[] { left, top, width, height }.Select(v => Math.Round(v).ToString(inv)));

        return s + (w.Maximized ? ",max" : "");
    }

    public static SavedWindow? Decode(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        var parts = s.Split(',');
        // Only the four numbers and an optional flag are accepted; anything else means no saved
        // window.
        if (parts.Length is not (4 or 5))
            return null;

        var n = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out n[i])
                || !double.IsFinite(n[i]))
            {
                return null;
            }
        }

        // A zero or negative size is rejected. Position may be negative, because monitors left of
        // or above the primary monitor have negative coordinates.
        if (n[2] <= 0d || n[3] <= 0d)
            return null;

        return new SavedWindow(new WinRect(n[0], n[1], n[2], n[3]),
                               parts.Length == 5 && parts[4] == "max");
    }
}
