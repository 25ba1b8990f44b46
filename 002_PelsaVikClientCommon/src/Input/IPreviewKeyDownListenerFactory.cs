using System;

namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Abstracts access to a PreviewKeyDownListener creation.
    /// </summary>
    public interface IPreviewKeyDownListenerFactory
    {
        /// <summary>
        /// Creates a key down listener for the provided key.
        /// </summary>
        IPreviewKeyDownListener Create(ListenerKey key);

        /// <summary>
        /// Creates a key down listener for the provided key, instructing the listener on how to treat key events
        /// that occur on already marked as handled events.
        /// </summary>
        IPreviewKeyDownListener Create(Func<bool> markAsHandledFunc, ListenerKey key);
    }
}
