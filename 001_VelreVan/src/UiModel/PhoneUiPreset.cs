namespace VelreVan.UiModel
{
    /// <summary>
    /// How many settings are offered: the lean set, the usual set, or every available one.
    /// </summary>
    public enum PhoneUiPreset
    {
        /// <summary>The lean set of essential settings.</summary>
        Simple = 0,
        /// <summary>The usual settings made available for the user.</summary>
        Normal = 1,
        /// <summary>Every available setting shown, including rarely used ones.</summary>
        All = 2
    }

    /// <summary>
    /// How big parts of the interface appear (compared to the 100 % default). Only making it larger - never
    /// smaller - so button labels stay readable at arm's length.
    /// </summary>
    public enum PhoneUiSize
    {
        /// <summary>The default size.</summary>
        Normal = 0,
        /// <summary>a bit larger than the default.</summary>
        Larger = 1,
    }

    /// <summary>
    /// How much larger the whole display is overall than the default 100 %. Only making it larger,
    /// never smaller - so button labels stay readable at arm's length.
    /// </summary>
    public enum PhoneUiScale
    {
        /// <summary>
        /// These values are indices, not percentages. P150 is 3, so casting to int does not give
        /// 150. The percentage lives only in the name: P100 = 100 %, P175 = 175 %.
        /// </summary>
        P100 = 0,
        P115 = 1,
        P130 = 2,
        P150 = 3,
        P175 = 4,
        /// <summary>
        /// P200 is the largest step, and no member is below P100. Any code mapping these to a
        /// factor must cover all six, from 1.00 to 2.00.
        /// </summary>
        P200 = 5,
    }

    /// <summary>
    /// Colour theme of the interface.
    /// </summary>
    public enum PhoneUiTheme
    {
        /// <summary>
        /// System is 0, so an unset theme follows the device setting rather than forcing Light or
        /// Dark.
        /// </summary>
        System = 0,
        Light = 1,
        Dark = 2
    }
}
