using System;
using System.Threading.Tasks;

namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Abstracts an input listener used to receive stylus events.
    /// </summary>
    public interface IPreviewStylusDownListener : IDisposable
    {
        /// <summary>
        /// Method will block until a stylus down event occurs then return the results
        /// </summary>
        /// <returns>Result of the stylus down event</returns>
        Task<StylusStateArgs> Listen();
    }
}
