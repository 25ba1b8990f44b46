namespace PelsaVik.ArcFMConnectivityEvaluator.Modules
{
    using System.ComponentModel.Composition;
    using PelsaVik.Client.Common;
    using PelsaVik.Client.Common.Notifications;
    using PelsaVik.Desktop.Common.Composition;
    using PelsaVik.Desktop.Common.Interfaces;
    using PelsaVik.Desktop.Update;

    /// <summary>
    /// Represents the application module to check for updates.
    /// </summary>
    [Export(typeof(IModule))]
    [Name("AppUpdateBase")]
    [Order]
    internal sealed class AppUpdateModule : CheckForUpdatesModuleBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdateModule" /> class.
        /// </summary>
        /// <param name="appUpdate">The reference to the <see cref="IAppUpdate" />.</param>
        /// <param name="notificationService">The <see cref="INotificationService" /> that is used to display notifications to the user.</param>
        /// <param name="applicationReady">The reference to the <see cref="IApplicationReady" />.</param>
        [ImportingConstructor]
        public AppUpdateModule(
            IAppUpdate appUpdate,
            INotificationService notificationService,
            IApplicationReady applicationReady) : base(appUpdate, notificationService, applicationReady, 4)
        {
        }
    }
}
