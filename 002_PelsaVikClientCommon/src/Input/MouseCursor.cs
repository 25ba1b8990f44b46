namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Specifies the mouse cursor to use.
    /// </summary>
    public enum MouseCursor
    {
        /// <summary>
        /// Default is zero, so an unset MouseCursor value means Default.
        /// </summary>
        Default,
        Cross
    }

}
