namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Abstracts access to a PreviewKeyUpListener creation.
    /// </summary>
    public interface IPreviewKeyUpListenerFactory
    {
        /// <summary>
        /// Creates a key up listener for the provided key.
        /// </summary>
        IPreviewKeyUpListener Create(ListenerKey key);
    }
}
