using System;

namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Provides methods/events to allow registration to screen rotation events.
    /// </summary>
    public interface IScreenRotationEvents
    {
        /// <summary>
        /// Observable that fires when screen rotation event detected.
        /// </summary>
        IObservable<RotationEventArgs> ObserveRotationOccurring();
    }
}
