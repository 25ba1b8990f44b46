namespace PelsaVik.Client.Common.Notifications
{
    /// <summary>
    /// Valid types of notification messages
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Alert is zero, so an unset NotificationType defaults to Alert.
        /// </summary>
        Alert,
        Information,
        Completed
    }
}
