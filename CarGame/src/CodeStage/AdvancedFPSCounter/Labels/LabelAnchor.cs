namespace CodeStage.AdvancedFPSCounter.Labels
{
    /// <summary>
    /// Defines position of any FCL on screen.
    /// <para><see cref="UpperLeft"/>   — top left corner of the screen;</para>
    /// <para><see cref="UpperRight"/>   — top right conrner of the screen;</para>
    /// <para><see cref="LowerLeft"/>   — bottom left corner of the screen;</para>
    /// <para><see cref="LowerRight"/>   — bottom right corner of the screen;</para>
    /// <para><see cref="UpperCenter"/>   — top of the screen in middle horizontaly;</para>
    /// <para><see cref="LowerCenter"/> — bottom of the screen in middle horizontaly;</para>
    /// </summary>
    public enum LabelAnchor : byte
    {
        /// <summary>
        /// Top left corner of the screen.
        /// </summary>
        UpperLeft,

        /// <summary>
        /// Top right conrner of the screen.
        /// </summary>
        UpperRight,

        /// <summary>
        /// Bottom left corner of the screen.
        /// </summary>
        LowerLeft,

        /// <summary>
        /// Bottom right corner of the screen.
        /// </summary>
        LowerRight,

        /// <summary>
        /// Top of the screen in middle horizontaly.
        /// </summary>
        UpperCenter,

        /// <summary>
        /// Bottom of the screen in middle horizontaly.
        /// </summary>
        LowerCenter
    }
}
