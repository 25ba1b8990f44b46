/*
 * Drives a Service Bus connectivity test tab with two protocol test view models, AMQP over
 * WebSockets and AMQP over TCP, built once an application's requirements are known. The
 * constructor starts an asynchronous setup that fetches a connection string and builds a tenancy
 * client, and AppSelected waits for that setup before building the protocol view models. Starting
 * a test on one protocol disables the other, and finishing re-enables it, records success and
 * completes a shared completion source. HandleAsync forwards received test messages to the active
 * protocol, and ProcessDeepLink runs one protocol and then waits on that source.
 */
using Azure.Messaging.ServiceBus;
using Caliburn.Micro;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.ServiceBus;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Desktop.Common.Interfaces;
using PelsaVik.Desktop.Common.ViewModels;
using PelsaVik.KvStorage.Contracts;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Tenancy.SDK;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServiceBus
{
    [Export(typeof(IConnectivityEvaluator))]
    [Name("ServiceBusViewModel")]
    public class ServiceBusViewModel : Screen, IConnectivityEvaluator, IHandle<TestMessageReceived>
    {
        private readonly IUserInfoProvider _userInfoProvider;
        private readonly IServiceClients _serviceClients;
        private readonly IProductInformation _productInformation;

        public string DeepLinkName => "ServiceBus";
        public NotifyTask NotifyCompletion { get; }
        public Task Initialization => NotifyCompletion.Task;
        
        private string _protocolToolTip;
        private bool _isTestSuccessful = true;
        private bool _isVisible;
        private IProtocolViewModel _httpViewModel;
        private IProtocolViewModel _tcpViewModel;
        /// <summary>
        /// Set by whichever protocol's start callback ran last, and stays null until a test has
        /// started.
        /// </summary>
        private IProtocolViewModel _activeProtocol;
        private readonly IEventAggregator _eventAggregator;
        private string _connectionString;
        private TenancyServiceClient _tenancyServiceClient;
        private readonly AuthenticationSettingsStorage _authenticationSettingsStorage;
        /// <summary>
        /// Shared by both protocols and replaced on each test start, so it always belongs to the
        /// latest run.
        /// </summary>
        private TaskCompletionSource<bool> _completionSource;

        [ImportingConstructor]
        public ServiceBusViewModel(IUserInfoProvider userInfoProvider, Akavache.ISecureBlobCache blobCache, Akavache.IBlobCache standardCache, IServiceClients serviceClients, IProductInformation productInformation)
        {
            _userInfoProvider = userInfoProvider;
            _serviceClients = serviceClients;
            _productInformation = productInformation;
            // The aggregator is created per instance rather than imported, and subscribing on the
            // published thread makes HandleAsync run on the thread that publishes.
            _eventAggregator = new Caliburn.Micro.EventAggregator();
            _eventAggregator.SubscribeOnPublishedThread(this);
            _authenticationSettingsStorage = new AuthenticationSettingsStorage(blobCache, standardCache);
            Header = new TextHeaderViewModel(Resources.ServiceBusViewModel_Header);
            IsVisible = true;
            
            // NotifyTask.Create starts InitializeAsync at once, and Initialization exposes its
            // task so other methods can await setup.
            NotifyCompletion = NotifyTask.Create(() => InitializeAsync());
        }

        private async Task InitializeAsync()
        {
            // GetConnectionString does not throw, so on failure this field holds a resource
            // message instead of a connection string.
            _connectionString = await GetConnectionString();
            var config = new Config()
            {
                BaseUrl = await _authenticationSettingsStorage.GetTenancyServiceUri(),
            };
            // Both protocol view models receive this client, so it must exist before
            // ConstructServiceBusProtocolViewModels runs.
            _tenancyServiceClient = new TenancyServiceClient(config);
        }

        private async Task<string> GetConnectionString()
        {
            string info;
            try
            {
                var resource = await _serviceClients.GetServiceBusConnectionStringAsync().ConfigureAwait(false);
                // The null-conditional chain sends a null resource, a null Value or empty nested
                // sequences to the failure text instead of throwing.
                if (resource?.Value?.FirstOrDefault()?.FirstOrDefault() is not null)
                {
                    info = resource.Value.First.First.ToString();
                }
                else
                {
                    info = Resources.ServiceBus_RetrieveConnectionInfoFailed;
                }
            }
            catch (Exception e)
            {
                // The exception is turned into formatted text, not rethrown, so initialization
                // still completes.
                info = string.Format(Resources.ServiceBus_RetrieveConnectionInfoFailed_Format, e.Message);
            }

            return info;
        }

        public async Task AppSelected(IApplicationRequirements requirements)
        {
            // Guarantees the tenancy client exists, and rethrows here if initialization faulted.
            await Initialization;
            if (requirements.RequiresServiceBus)
            {
                ConstructServiceBusProtocolViewModels(requirements);
            }

            // The exact type check hides the tab when the requirements are precisely AllServices,
            // while a subclass of AllServices would still show it.
            IsVisible = requirements.RequiresServiceBus && requirements.GetType() != typeof(AllServices);
        }

        /// <summary>
        /// Both view models share the start and finish pattern; since starting one disables the
        /// other, only one test holds _completionSource at a time.
        /// </summary>
        private void ConstructServiceBusProtocolViewModels(IApplicationRequirements requirements)
        {
            HttpViewModel = new ServiceBusProtocolViewModel(ServiceBusTransportType.AmqpWebSockets,
                Resources.ServiceBus_AmqpWebsockets_Instructions,
                new SolidColorBrush((Color) ColorConverter.ConvertFromString("#FFB10043")),
                _userInfoProvider,
                _tenancyServiceClient,
                _productInformation.ApplicationName,
                requirements,
                viewModel =>
                {
                    // A fresh source per run lets ProcessDeepLink wait on this run rather than on
                    // an earlier, already completed one.
                    _completionSource = new TaskCompletionSource<bool>();
                    ActiveProtocol = viewModel;
                    // TcpViewModel is assigned further down, but this lambda reads it only when a
                    // test starts, after both exist.
                    TcpViewModel.IsEnabled = false;
                },
                (viewModel, successful) =>
                {
                    TcpViewModel.IsEnabled = true;
                    IsTestSuccessful = successful;
                    // This finish callback must follow a start callback, because it completes the
                    // pending source that start created.
                    _completionSource.SetResult(successful);
                });
            HttpViewModel.IsEnabled = true;

            TcpViewModel = new ServiceBusProtocolViewModel(ServiceBusTransportType.AmqpTcp,
                Resources.ServiceBus_Amqp_Instructions,
                new SolidColorBrush((Color) ColorConverter.ConvertFromString("#FF0087CD")),
                _userInfoProvider,
                _tenancyServiceClient,
                _productInformation.ApplicationName,
                requirements,
                viewModel =>
                {
                    _completionSource = new TaskCompletionSource<bool>();
                    ActiveProtocol = viewModel;
                    HttpViewModel.IsEnabled = false;
                },
                (viewModel, successful) =>
                {
                    HttpViewModel.IsEnabled = true;
                    IsTestSuccessful = successful;
                    _completionSource.SetResult(successful);
                });
            TcpViewModel.IsEnabled = true;
        }

        public TextHeaderViewModel Header { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public bool IsTestSuccessful
        {
            get { return _isTestSuccessful; }
            set { Set(ref _isTestSuccessful, value); }
        }

        public IProtocolViewModel HttpViewModel
        {
            get => _httpViewModel;
            set => Set(ref _httpViewModel, value);
        }

        public IProtocolViewModel TcpViewModel
        {
            get => _tcpViewModel;
            set => Set(ref _tcpViewModel, value);
        }

        public IProtocolViewModel ActiveProtocol
        {
            get => _activeProtocol;
            set => Set(ref _activeProtocol, value);
        }

        public string ProtocolToolTip
        {
            get => _protocolToolTip;
            set => Set(ref _protocolToolTip, value);
        }

        public async Task HandleAsync(TestMessageReceived message, CancellationToken cancellationToken)
        {
            // Forwards to whichever protocol started most recently; ActiveProtocol is null before
            // any test has run.
            await ActiveProtocol.MessageReceived(message);
        }

        public void OpenLogFolder()
        {
            // The relative path resolves against the process's current working directory, and
            // shell execution opens it as a folder.
            Process.Start(new ProcessStartInfo(@".\logs\"){ UseShellExecute = true });
        }

        public async Task ProcessDeepLink(DeepLinkArgs deepLinkArgs)
        {
            // Without the bus among the app's requirements there are no protocol view models to
            // run.
            if (!deepLinkArgs.RunTests || TcpViewModel == null)
            {
                return;
            }

            // Each transport has two accepted spellings; any other value runs no test.
            switch (deepLinkArgs.ServiceBusTransportType)
            {
                case "Tcp":
                case "Amqp":
                    // An output folder is passed only when results are to be saved, otherwise
                    // null.
                    await TcpViewModel.RunTest(deepLinkArgs.SaveResults ? deepLinkArgs.OutputFolder : null);
                    break;
                case "Http":
                case "AmqpWebSockets":
                    await HttpViewModel.RunTest(deepLinkArgs.SaveResults ? deepLinkArgs.OutputFolder : null);
                    break;
            }

            // The source is null only if no test has ever started; after an unknown transport
            // value it may still be an earlier run's completed source, so the await returns at
            // once.
            if (_completionSource is not null)
            {
                await _completionSource.Task;
            }
        }
    }
}
