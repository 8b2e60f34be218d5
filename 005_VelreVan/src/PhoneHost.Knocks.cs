using VelreVan.Intercom;

namespace VelreVan.Ui;

public sealed partial class PhoneHost
{
    private IntercomKnockHub? _knocks;

    /// <summary>The visitors' knocks at the intercom, listened for from the first use; null without an intercom.</summary>
    public IntercomKnockHub? Knocks => _knocks ??= IntercomKnockUi.Start(this);
}
