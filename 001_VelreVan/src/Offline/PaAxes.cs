/*
 * Holds one string value per audit axis in an immutable record and looks a value up by the axis's
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelreVan.Offline;

/// <summary>One value per audit axis. Unknown axis → null.</summary>
public sealed record PaAxes(string Sip, string Media, string Cloud, string PbxData, string Push, string Grant, string Registration)
{
    /// <summary>
    /// Names match exactly and case-sensitively, so "pbxData" returns PbxData but "PbxData" or
    /// "SIP" returns null.
    /// </summary>
    public string? Of(string axis) => axis switch
    {
        "sip" => Sip, "media" => Media, "cloud" => Cloud,
        "pbxData" => PbxData, "push" => Push, "grant" => Grant, "registration" => Registration,
        _ => null,
    };
}

