namespace Quavilor.SecondScreen.Display
{
    /// <summary>
    /// DisplayOrientation enum.
    /// </summary>
    public enum DisplayOrientation
    {
        /// <summary>
        /// Landscape
        /// </summary>
        Orientation0,

        /// <summary>
        /// Portrait
        /// </summary>
        Orientation90,

        /// <summary>
        /// LandscapeFlipped.
        /// </summary>
        Orientation180,

        /// <summary>
        /// PortraitFlipped.
        /// </summary>
        Orientation270
    }
}
