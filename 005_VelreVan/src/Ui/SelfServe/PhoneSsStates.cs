namespace VelreVan.Ui.SelfServe;

// Order states the closed-order screen names (OrderWindow.ClosedStage); the portal's state words as
// PhonePbxOrder lists them. Declared nowhere in the tree; written from that caller.
internal static class PhoneSsStates
{
    public const string FailedFinal = "failed_final";
    public const string Cancelling = "cancelling";
    public const string Cancelled = "cancelled";
}
