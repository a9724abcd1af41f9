namespace Quavilor.SecondScreen.Display
{
    /// <summary>
    /// DisplayDeviceType enum.
    /// </summary>
    public enum DisplayDeviceType
    {
        /// <summary>
        /// Tablet
        /// </summary>
        Tablet,

        /// <summary>
        /// Laptop
        /// </summary>
        Laptop,

        /// <summary>
        /// Monitor
        /// </summary>
        Monitor,

        /// <summary>
        /// TV
        /// </summary>
        Tv,

        /// <summary>
        /// VST
        /// </summary>
        Vst
    }
}
