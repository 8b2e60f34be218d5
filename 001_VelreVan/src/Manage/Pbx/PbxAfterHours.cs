namespace VelreVan.Manage.Pbx;

/// <summary>What to do on this window when the caller falls outside office
/// hours. Mirrors the web client's <c>destNoMode</c>.</summary>
public abstract record PbxAfterHours
{
    /// <summary>Same destination budget as office hours.</summary>
    public sealed record Same : PbxAfterHours;

    /// <summary>Send to the voicemail box.</summary>
    public sealed record Voicemail : PbxAfterHours;

    /// <summary>Forward to a phone number.</summary>
    /// <param name="Number">Normalised number — digits with an optional
    /// leading <c>+</c>.</param>
    public sealed record Forward(string Number) : PbxAfterHours;

    /// <summary>Drop the call.</summary>
    public sealed record Hangup : PbxAfterHours;
}
