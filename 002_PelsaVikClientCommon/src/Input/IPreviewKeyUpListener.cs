using System;
using System.Threading.Tasks;

namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Abstracts an input listener used to receive key up events. This is used to handle UI transitions that are
    /// mostly non-XAML related (i.e. ESC key to cancel).
    /// </summary>
    public interface IPreviewKeyUpListener : IDisposable
    {
        /// <summary>
        /// Returns true when complete() has been called.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Starts the listener.  This is a blocking call and will return when the listener is completed. Will emit
        /// a PreviewKeyUp event if the key pressed matches the represented ListenerKey.
        /// </summary>
        /// <returns>Task that completes when the listener is completed.</returns>
        Task Listen();

        /// <summary>
        /// Returns an observable that will emit when the key associated with the represented <see cref="ListenerKey"/>
        /// has been released. If the preview input was marked as handled during construction, this event may not
        /// be raised because it would have been consumed by that component.  Use a preview input that's not
        /// marked as handled to ensure the event is raised.
        /// </summary>
        /// <returns>Observable that emits key up events.</returns>
        IObservable<ListenerKeyEventArgs> ObserveKeyUp();

        /// <summary>
        /// Completes the listener. This unblocks the call to Listen.
        /// </summary>
        void Complete();
    }
}
