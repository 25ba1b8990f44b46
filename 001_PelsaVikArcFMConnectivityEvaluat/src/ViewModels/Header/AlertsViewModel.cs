/*
 * Adds an alerts entry to the right-hand header. It is exported both as IRightHeaderItem and as
 * its own type, with one shared MEF instance. It wraps the notification service in an
 * AlertHeaderViewModel, which the view binds to through Alerts.
 */
using Caliburn.Micro;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using System.ComponentModel.Composition;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Header;

[Export(typeof(IRightHeaderItem)), Name(nameof(AlertsViewModel)), Order("", ""), PartCreationPolicy(CreationPolicy.Shared), Export]
public class AlertsViewModel : PropertyChangedBase, IRightHeaderItem
{
    [ImportingConstructor]
    public AlertsViewModel(INotificationService notificationService)
    {
        Alerts = new AlertHeaderViewModel(notificationService);
    }

    public AlertHeaderViewModel Alerts { get; }

    public bool IsEnabled { get; set; } = true;

}
