namespace CodeStage.AdvancedFPSCounter
{
    #region enumerations
    /// <summary>
    /// Defines possible modes of FPSMonitor.
    /// </summary>
    public enum OperationMode : byte
    {
        /// <summary>
        /// Explicit byte values keep the mode numbering fixed if members are reordered.
        /// </summary>
        Disabled = 0,
    
        Background = 1,
    
        Normal = 2
    };

    /// <summary>
    /// Indicates custom FPS levels.
    /// </summary>
    public enum FPSLevel : byte
    {
        /// <summary>
        /// Levels rise with severity: Normal 0, Warning 1, Critical 2.
        /// </summary>
        Normal = 0,
        Warning = 1,
        Critical = 2
    }
    #endregion
}
