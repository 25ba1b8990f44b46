/*
 * Gives the action pane region a notification view model built on the imported notification
 * service. NonShared creation means each import gets its own instance.
 */
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.ViewModels;
using System.ComponentModel.Composition;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    [Export(typeof(ActionPaneViewModel))]
    [RegionViewModel("ActionPane")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ActionPaneViewModel
    {
        public NotificationViewModel Notifications { get; }
        
        [ImportingConstructor]  
        public ActionPaneViewModel(INotificationService notificationService)
        {        
            Notifications = new NotificationViewModel(notificationService);
            
        }
    }
}
