using System;

namespace PelsaVik.Client.Common.Notifications
{
    /// <summary>
    /// Provides a message to be consumed by the <see cref="INotificationService"/>
    /// </summary>
    public interface INotificationMessage
    {
        /// <summary>
        /// The message to be displayed in stand alone notifications and toasts
        /// </summary>
        string Message { get; }

        /// <summary>
        /// The time the message was added
        /// </summary>
        DateTime Timestamp { get; }

        /// <summary>
        /// The type of notification being added, i.e. Alert, Information, etc.
        /// </summary>
        NotificationType NotificationType { get; }
    }
}
