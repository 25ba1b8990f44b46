/*
 * Drives the main screen. It lists the applications enabled for the current tenant and, when one
 * is picked, builds a selected-app view model and awaits its initialization before swapping the
 * app picker for the main pane. A tenant change rebuilds the app list and the evaluator set,
 * clears the selection and shows the picker again. Two bound visibility properties switch between
 * the panes.
 */
using Caliburn.Micro;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServicesList;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Tenancy.Contracts.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels
{
    /// <summary>
    /// Exported through MEF for the "AceMain" region, and handles tenant-change messages from the
    /// event aggregator.
    /// </summary>
    [Export(typeof(AceMainViewModel))]
    [RegionViewModel("AceMain")]
    public class AceMainViewModel : Screen, IHandle<SelectedTenantChanged>
    {
        private BindableCollection<AppViewModel> _apps;
        private IUserInfoProvider _userInfoProvider;
        private DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;
        private readonly IEnumerable<Lazy<IApplicationRequirements>> _applicationRequirements;
        private readonly IEnumerable<Lazy<IConnectivityEvaluator>> _connectivityEvaluatorsLazy;
        private SelectedAppViewModel _selectedAppModel;
        private Visibility _aceMainVisibility = Visibility.Hidden;
        private Visibility _appSelectionVisibility = Visibility.Hidden;
        /// <summary>
        /// Evaluators shared by every selected app; Initialize refills the list with the built-in
        /// services list first and the imported evaluators after it.
        /// </summary>
        private readonly List<IConnectivityEvaluator> _connectivityEvaluators = [];

        [ImportingConstructor]
        public AceMainViewModel(IUserInfoProvider userInfoProvider, DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory, IEventAggregator eventAggregator, [ImportMany] IEnumerable<Lazy<IApplicationRequirements>> applicationRequirements, [ImportMany] IEnumerable<Lazy<IConnectivityEvaluator>> connectivityEvaluators)
        {
            _userInfoProvider = userInfoProvider;
            _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;
            _applicationRequirements = applicationRequirements;
            _connectivityEvaluatorsLazy = connectivityEvaluators;

            // Messages arrive on the UI thread, so HandleAsync can set bound properties directly.
            eventAggregator.SubscribeOnUIThread(this);

            // The first app list comes from the signed-in user's tenant.
            Initialize(userInfoProvider.User.TenantInfo);
        }

        private void Initialize(TenantInfoResource tenant)
        {
            // Keeps only requirements enabled for this tenant and sorts them by alias, so aliases
            // "B" and "A" give apps A then B. Each Lazy value is created here.
            var apps = _applicationRequirements.Select(i => i.Value).Where(i => i.IsEnabled(tenant)).ToList().OrderBy(i => i.ApplicationNameAlias)
                .Select(i => new AppViewModel(i)).ToList();
            this.Apps = new BindableCollection<AppViewModel>(apps);

            ((IActivate)this).ActivateAsync();

            // Clearing first means that running Initialize again after a tenant change does not
            // duplicate evaluators.
            _connectivityEvaluators.Clear();

            // The services list view model is built here with this view model and the user info,
            // not imported.
            _connectivityEvaluators.Add(new ServicesListViewModel(this, _userInfoProvider));
            _connectivityEvaluators.AddRange(_connectivityEvaluatorsLazy.Select(i => i.Value));
        }

        public async Task HandleAsync(SelectedTenantChanged message, System.Threading.CancellationToken cancellation)
        {
            Initialize(message.TenantInfo);
            // The old selection belonged to the previous tenant, so it is dropped before the
            // picker returns.
            this.SelectedAppModel = null;
            this.AceMainVisibility = Visibility.Hidden;
            // Waits 150 ms between hiding the main pane and showing the picker, as OnViewLoaded
            // does.
            await Task.Delay(150);
            this.AppSelectionVisibility = Visibility.Visible;
        }

        protected override async void OnViewLoaded(object view)
        {
            this.AceMainVisibility = Visibility.Hidden;
            await Task.Delay(150);
            this.AppSelectionVisibility = Visibility.Visible;
        }

        public Visibility AceMainVisibility
        {
            get => _aceMainVisibility;
            set => Set(ref _aceMainVisibility, value);
        }


        public Visibility AppSelectionVisibility
        {
            get => _appSelectionVisibility;
            set => Set(ref _appSelectionVisibility, value);
        }

        public SelectedAppViewModel SelectedAppModel
        {
            get => _selectedAppModel;
            set => Set(ref _selectedAppModel, value);
        }

        public BindableCollection<AppViewModel> Apps
        {
            get => _apps;
            set => Set(ref _apps, value);
        }

        public Task AppSelected(AppViewModel app)
        {
            // Entry point without a deep link; null is passed as the deep-link arguments.
            return AppSelected(app, null);
        }

        public async Task AppSelected(AppViewModel app, DeepLinkArgs deepLinkArgs)
        {
            // Each selection builds a new view model that receives the shared evaluator list.
            this.SelectedAppModel = new SelectedAppViewModel(this, app, _userInfoProvider, _diagnosticLoggingHandlerFactory, this._connectivityEvaluators);
            // The panes swap only after initialization finishes, so the picker stays visible while
            // it runs.
            await this.SelectedAppModel.Initialize(deepLinkArgs);
            this.AppSelectionVisibility = Visibility.Hidden;
            this.AceMainVisibility = Visibility.Visible;
        }
    }
}
