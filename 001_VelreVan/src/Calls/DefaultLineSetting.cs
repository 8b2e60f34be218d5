using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>
/// The outbound line new calls leave from, offered only when there is a choice of lines.
/// </summary>
public sealed record DefaultLineSetting(IReadOnlyList<PhoneLine> Lines, PhoneLine? Current, bool CanChange)
{
    /// <summary>Null unless there are at least two outbound lines to choose from.</summary>
    public static DefaultLineSetting? Of(PhoneMyLines? lines)
    {
        // A null lines object and a null outbound list both fall through to null, the same as a
        // single line.
        var outbound = lines?.OutboundLines;
        // Two is the floor because with one outbound line there is nothing to pick; the
        // null-forgiving access is sound since a non-null outbound list implies non-null lines.
        return outbound is { Count: >= 2 }
            ? new DefaultLineSetting(outbound, lines!.DefaultLine, lines.CanChangeDefault)
            : null;
    }

    /// <summary>The current line's label, with its number when that differs from the label.</summary>
    public string CurrentLabel =>
        Current is null
            ? "—"
            : Current.Number is { } number && number != Current.Label
                ? Current.Label + " · " + number
                : Current.Label;

    /// <summary>The text key for a failed change of the default line.</summary>
    public static string ErrorKey(Exception e) => (e as PhoneApiException)?.Code switch
    {
        "self_service_disabled" => "LineSelfServiceOff",
        "via_not_allowed" or "invalid_via" => "LineNotAllowed",
        _ => "LineChangeFailed"
    };
}
