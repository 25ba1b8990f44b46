/*
 * Startup module that acts on deep-link arguments. PerformDeepLinkAction first compares the
 * requested tenancy service with the stored setting. If they differ, it stores the other address
 * and restarts with the original arguments, and this run ends there. Otherwise it finds the app
 * whose AppName matches the link and runs it on the UI thread, then shuts down if ExitOnCompletion
 * is set. Failures are shown as error notifications rather than thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.Common;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Client.DeepLinking;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.DeepLinking;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using PelsaVik.Desktop.Update;
using Caliburn.Micro;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;

namespace PelsaVik.ArcFMConnectivityEvaluator.Modules
{
    // Exported as an IModule, ordered by the DeepLink startup priority, and also as its own type
    // so it can be imported directly.
    [Export(typeof(IModule))]
    [Name("DeepLinkProcessor")]
#pragma warning disable 618
    [Order(AppStartup.Priority.DeepLink)]
#pragma warning restore 618
    [Export(typeof(DeepLinkProcessorModule))]
    internal class DeepLinkProcessorModule : DeepLinkProcessorModuleBase<DeepLinkArgs>
    {
        private readonly IAppUpdate _appUpdate;
        private readonly INotificationService _notificationService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Lazy, so the main view model is only created when navigation is reached, after the
        /// tenancy check has had its chance to restart.
        /// </summary>
        private readonly Lazy<AceMainViewModel> _aceMainViewModel;
        private readonly IAuthenticationSettingsStorage _authenticationSettingsStorage;

        [ImportingConstructor]
        public DeepLinkProcessorModule(
            Lazy<AceMainViewModel> aceMainViewModel,
            IDeepLinkProvider<DeepLinkArgs> deepLinkProvider,
            IAuthenticationSettingsStorage authenticationSettingsStorage,
            IAppUpdate appUpdate,
            INotificationService notificationService,
            IEventAggregator eventAggregator)
            : base(deepLinkProvider, eventAggregator)
        {
            // Subscribe to notifications so we know when the SolutionCenter has been activated
            eventAggregator.SubscribeOnPublishedThread(this);
            _appUpdate = appUpdate;
            _notificationService = notificationService;
            _eventAggregator = eventAggregator;
            _aceMainViewModel = aceMainViewModel;
            _authenticationSettingsStorage = authenticationSettingsStorage;
        }

        protected override async Task PerformDeepLinkAction(bool onShellLoaded)
        {
            try 
            {
                // A null flag means the link says nothing about the tenancy service, so the
                // setting is left as it is and navigation goes ahead.
                if (DeepLinkProvider.DeepLinkArgs.UseDevTenancyService != null)
                {
                    // Any stored address other than the non-dev one counts as dev. A custom
                    // address with the flag false is therefore reset and restarted, while the same
                    // address with the flag true is left alone.
                    var isDevTenancyApi = (await _authenticationSettingsStorage.GetTenancyServiceUri()) != "https://tenancy.platform.example";

                    if (DeepLinkProvider.DeepLinkArgs.UseDevTenancyService != isDevTenancyApi)
                    {
                        await _authenticationSettingsStorage.SetTenancyServiceUri(DeepLinkProvider.DeepLinkArgs.UseDevTenancyService.Value
                            ? "https://tenancy-dev.platform.example"
                            : "https://tenancy.platform.example");

                        // Returning here skips navigation in this process. The restarted process
                        // gets the same arguments, finds that the setting now matches, and
                        // navigates then.
                        RestartWithArgs();
                        return;
                    }
                }

                // Reading Value here creates the main view model on first use; if it yields null,
                // navigation is skipped.
                if (_aceMainViewModel.Value != null)
                {
                    await NavigateToDeepLink(DeepLinkProvider.DeepLinkArgs);
                }
            }
            catch (Exception ex)
            {
                _notificationService?.AddMessage(new ErrorNotificationViewModel(Resources.DeepLinkProcessing_Failed, ex), true);
            }
        }

        private void RestartWithArgs()
        {
            try
            {
                // While an update check is running, no restart happens and a sticky warning is
                // shown instead. The new tenancy address is already stored, and the caller has
                // already skipped navigation.
                if (_appUpdate != null && _appUpdate.IsCheckingForUpdates)
                {
                    _notificationService?.AddMessage(
                        new InfoNotificationViewModel(Resources.Update_InProgress, NotificationType.StickyWarning), true);
                    return;
                }

#pragma warning disable 618
                string[] args = DeepLinkProvider.DeepLinkArgs.RawArgs;
#pragma warning restore 618
                var argString = new System.Text.StringBuilder();

                // The first raw argument is skipped. With raw args a, b and c, the restart string
                // is b and c on separate lines; with one argument or none it is empty.
                if (args != null && args.Length > 1)
                {
                    for (int i = 1; i < args.Length; i++)
                    {
                        argString.AppendLine(args[i]);
                    }
                }

                App.RestartApplication(argString.ToString());
            }
            catch (Exception ex)
            {
                _notificationService?.AddMessage(new ErrorNotificationViewModel(Resources.Restart_Failed, ex), true);
            }
        }

        /// <summary>
        /// Find and activate one of the Solution Center Apps.
        /// </summary>
        /// <param name="deepLinkArgs">Contains the DTO to send to the Solution App</param>
        private async Task NavigateToDeepLink(DeepLinkArgs deepLinkArgs)
        {
            var aceMainViewModel = _aceMainViewModel.Value;

            if (aceMainViewModel != null)
            {
                // Apps, AppSelected and Shutdown are used on the UI thread. The inner task is awaited
                // too, so an error in the run reaches the caller's catch.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // Picks the first app whose AppName equals the link's appName exactly,
                    // comparing case-sensitively. If nothing matches, nothing runs and no shutdown
                    // happens.
                    var app = aceMainViewModel.Apps.FirstOrDefault(p => SelectApp(deepLinkArgs, p));

                    if (app != null)
                    {
                        await aceMainViewModel.AppSelected(app, deepLinkArgs);

                        // Shutdown only follows a matched app's completed run. If AppSelected
                        // throws, the exception skips this and reaches the caller's catch.
                        if (deepLinkArgs.ExitOnCompletion)
                        {
                            Application.Current.Shutdown();
                        }
                    }
                });
            }
        }

        private static bool SelectApp(DeepLinkArgs deepLinkArgs, AppViewModel app)
        {
            return app.AppName == deepLinkArgs.AppName;
        }
    }
}
