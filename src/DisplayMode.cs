namespace Quavilor.SecondScreen.Display
{
    /// <summary>
    /// Duplicate state.
    /// </summary>
    public enum DisplayMode
    {
        /// <summary>
        /// PC Screen Only.
        /// </summary>
        PcScreenOnly,

        /// <summary>
        /// Duplicate screen.
        /// </summary>
        Duplicate,

        /// <summary>
        /// Extend screen.
        /// </summary>
        Extend,

        /// <summary>
        /// 2nd Screen Only.
        /// </summary>
        SecondScreenOnly
    }
}
