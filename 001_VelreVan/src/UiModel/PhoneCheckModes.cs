/*
 * Maps each PhoneCheckMode member to a lowercase wire id and to a label key, and parses a wire id
 * back into a mode. Id and LabelKey throw for values outside the three named members, while Of
 * returns null for unknown ids.
 */
using System.Runtime.CompilerServices;

namespace VelreVan.UiModel;

/// <summary>
/// Wire ids and label keys for the phone-number check modes
/// (manual, remote, auto).
/// </summary>
public static class PhoneCheckModes
{
    /// <summary>Wire id.</summary>
    public static string Id(this PhoneCheckMode v)
        => v switch
        {
            PhoneCheckMode.Manual => "manual",
            PhoneCheckMode.Remote => "remote",
            PhoneCheckMode.Auto => "auto",
            _ => throw new ArgumentOutOfRangeException(nameof(v)),
        };

    /// <summary>
    /// Inverse of Id. Matching is exact and case-sensitive, so "Manual" or " auto" yield null. A
    /// null id also reaches the discard arm and returns null.
    /// </summary>
    public static PhoneCheckMode? Of(string id)
        => id switch
        {
            "manual" => PhoneCheckMode.Manual,
            "remote" => PhoneCheckMode.Remote,
            "auto" => PhoneCheckMode.Auto,
            _ => null,
        };

    /// <summary>Label key.</summary>
    public static string LabelKey(this PhoneCheckMode v)
        => v switch
        {
            PhoneCheckMode.Manual => "ChkModeManual",
            PhoneCheckMode.Remote => "ChkModeRemote",
            PhoneCheckMode.Auto => "ChkModeAuto",
            _ => throw new ArgumentOutOfRangeException(nameof(v)),
        };
}
