using System;
using System.Collections.ObjectModel;

namespace PelsaVik.Client.Common.Notifications
{
    /// <summary>
    /// Provides methods to add notification messages to a collection.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Notifications to be displayed in the notification service control
        /// </summary>
        ObservableCollection<INotificationMessage> Notifications { get; }

        /// <summary>
        /// Adds a new notification message to the collection
        /// </summary>
        /// <param name="message">The notification to be added</param>
        /// <param name="showToast">true to show toast after being added else false</param>
        void AddMessage(INotificationMessage message, bool showToast = true);

        /// <summary>
        /// Adds a new notification message to the collection and associates
        /// the provided instance of a <see cref="IToast"/>, which when closed
        /// removed the notification from the collection
        /// </summary>
        /// <param name="message">The notification to be added</param>
        /// <param name="toast">The associated toast to the notification</param>
        void AddMessage(INotificationMessage message, IToast toast);

        /// <summary>
        /// Removes the associated notification from the collection
        /// </summary>
        /// <param name="message">The notification to be removed</param>
        void RemoveMessage(INotificationMessage message);

        /// <summary>
        /// Clears the notification collection
        /// </summary>
        void ClearMessages();

        /// <summary>
        /// Instruct the notification service to show the notification panel
        /// </summary>
        void ShowNotifications();

        /// <summary>
        /// Instruct the notification service to hide the notification panel
        /// </summary>
        void HideNotifications();

        /// <summary>
        /// Determines if the notification panel is visible
        /// </summary>
        /// <returns>true if showing notifications</returns>
        bool IsShowingNotifications { get; }

        /// <summary>
        /// Occurs when the notification panel visibility changes
        /// </summary>
        event EventHandler<VisibilityEventArgs> RequestedVisibilityChanged;
    }
}
