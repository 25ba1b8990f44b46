using System;

namespace PelsaVik.Client.Common.Notifications
{
    /// <summary>
    /// Provides a toast to be consumed by the <see cref="INotificationService"/>
    /// </summary>
    public interface IToast
    {
        /// <summary>
        /// Called when the user activates the toast from the notification
        /// service
        /// </summary>
        void OnActivated();

        /// <summary>
        /// Occurs when the toast's allotted timeout expires.  Useful to the 
        /// notification service to know when the toast is no longer being 
        /// shown to the user
        /// </summary>
        event EventHandler Completed;

        /// <summary>
        /// Closes the toast, clearing the timout and raising the completed event.
        /// This may be done automatically when the user activates the toast from
        /// the notification service
        /// </summary>
        void Close();

        /// <summary>
        /// The received signature (Full) used to create the signature hash
        /// </summary>
        string Signature { get; set; }

        /// <summary>
        /// The generated hash of the provided signature
        /// </summary>
        string SignatureHash { get; }

        /// <summary>
        /// Values > 0 will cause a notification within the
        /// notifications service to be generated with that
        /// value in the count
        /// </summary>
        int Count { get; set; }
    }
}
