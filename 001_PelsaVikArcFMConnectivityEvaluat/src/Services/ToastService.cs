/*
 * Exports the shared toast service; the shell arrives as a Lazy, which defers creating it until
 * its Value is first read.
 */
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using System.ComponentModel.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    [Export(typeof(IToastService)), PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class ToastService : ToastServiceBase
    {
        [ImportingConstructor]
        public ToastService(System.Lazy<IShell> shellFactory) : base(shellFactory)
        {
        }
    }
}
