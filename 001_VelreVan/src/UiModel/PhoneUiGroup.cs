namespace VelreVan.UiModel
{
    /// <summary>
    /// One tab/area (group) of the Computer Phone: Home, Dial, Calls, Contacts, Call, or <see cref="Global"/>
    /// = common to every group (the tab bar, the settings button, the connection problem, the call bar, …).
    /// </summary>
    public enum PhoneUiGroup
    {
        /// <summary>
        /// Global is deliberately last (5). The page groups come first, 0 to 4, in tab-bar order.
        /// </summary>
        Home,
        Dial,
        Calls,
        Contacts,
        Call,
        Global
    }
}
