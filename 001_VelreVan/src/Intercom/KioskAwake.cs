namespace VelreVan.Intercom;

/// <summary>The kiosk's stand-painting rules. Pure: tied to no animation, so tests assert real model state.</summary>
public static class KioskAwake
{
    /// <summary>Whether the attract stand should be painted at all.</summary>
    public static bool Stand(bool standVisible) => standVisible;

    /// <summary>The staff stand's own painted-now gate: paint it only when staff mode is on AND its screen is open.</summary>
    public static bool Staff(bool modeOn, bool screenOpen) => modeOn && screenOpen;
}
