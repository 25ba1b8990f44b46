/*
 * Defines a three-method module contract, extended by asynchronous startup and shutdown hooks.
 */
using System.Threading.Tasks;
using System.ComponentModel;

namespace PelsaVik.Client.Common
{
    public interface IModule
    {
        void Setup();
        void Initialize();
        void TearDown();
    }

    public interface IStartupModule : IModule
    {
        Task OnStartup(string[] startupArgs);
    }

    public interface IShutdownModule : IModule
    {
        /// <summary>
        /// The hook may set Cancel on the args for its caller to read.
        /// </summary>
        Task OnShutdown(CancelEventArgs cancelEventArgs);
    }
}
