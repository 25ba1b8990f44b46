using System;

namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Abstracts access to a PreviewStylusDownListener creation.
    /// </summary>
    public interface IPreviewStylusDownListenerFactory
    {
        /// <summary>
        /// Creates a stylus input listener
        /// </summary>
        IPreviewStylusDownListener Create();

        /// <summary>
        /// Creates a stylus input listener, instructing the listener on how to treat stylus events
        /// that occur on already marked as handled events.
        /// </summary>
        IPreviewStylusDownListener Create(Func<bool> markAsHandledFunc);
    }
}
