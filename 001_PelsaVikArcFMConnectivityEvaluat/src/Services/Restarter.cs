/*
 * Exports the restarter, passing the imported update service and notification service straight to
 * its base class without adding behavior.
 */
using System.ComponentModel.Composition;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Update;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IRestarter))]
internal class Restarter : SquirrelRestarter
{
    [ImportingConstructor]
    public Restarter(IAppUpdate appUpdate, INotificationService notificationService) : base(appUpdate, notificationService)
    {
    }
}
