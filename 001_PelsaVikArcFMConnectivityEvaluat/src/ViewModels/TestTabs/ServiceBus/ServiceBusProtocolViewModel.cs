/*
 * Runs a round-trip connectivity test over one Service Bus transport type. It builds clients
 * authenticated for the current user's tenant, subscribes this app to the "JobServices" topic,
 * publishes a test event to that same topic, and counts the event's return as success.
 * ProtocolClicked or RunTest starts a run. StartTest subscribes and then calls PublishEvent, which
 * sends and waits, while HandleTest calls TestCompleted when the event arrives. These paths share
 * _testCancellation, _publishStarted and the bound status properties, and each of them can end the
 * run and report its outcome through _testCompleted. Every logged step scrolls the status lines
 * through IncomingText, OutgoingText and GoneText.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.ServiceBus;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServicesList;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.KvStorage.Contracts;
using PelsaVik.Services.Common.Messaging;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.SDK;
using PelsaVik.Services.Tenancy.SDK.Authentication;
using PelsaVik.ServiceBus.Management.Messaging;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.WindowsPresentation;
using Azure.Messaging.ServiceBus;
using System.Windows;
using System.Windows.Media;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServiceBus
{
    /// <summary>
    /// Each instance tests one transport. Its bound properties drive the protocol tile,
    /// _testActivated marks the start of a run, and _testCompleted receives this view model and
    /// whether the run succeeded.
    /// </summary>
    public class ServiceBusProtocolViewModel : Screen, IProtocolViewModel
    {
        private ServiceBusListener _serviceBusListener;
        /// <summary>
        /// Only AmqpWebSockets is passed through to the client configuration; any other value is
        /// configured as AmqpTcp in ConfigureServiceBusConnections.
        /// </summary>
        private readonly ServiceBusTransportType _protocol;
        private Brush _backgroundBrush;
        
        //Service Bus Connections
        private readonly IUserInfoProvider _userInfoProvider;
        private readonly TenancyServiceClient _tenancyServiceClient;
        private readonly string _appName;
        private readonly IApplicationRequirements _requirements;
        private readonly Action<ServiceBusProtocolViewModel> _testActivated;
        private readonly Action<ServiceBusProtocolViewModel, bool> _testCompleted;
        private ILogger _log;
        private bool _sendTestMessageIsVisible;
        private bool _testServiceBusIsVisible;
        /// <summary>
        /// True while a run is in progress. ProtocolClicked reads it to decide between cancelling
        /// and starting, and PublishEvent reads it after its receive wait to see whether anything
        /// else has already ended the run.
        /// </summary>
        private bool _awaitingTestResults;
        /// <summary>
        /// StartTest creates a new one for each run. It is cancelled on success, on a user cancel
        /// and after a receive timeout, and it gates both 60 s delays and the Task.Run in
        /// TestCompleted.
        /// </summary>
        private CancellationTokenSource _testCancellation;
        private double _testPercentage;
        private bool _isTestSuccessful;
        private string _protocolName;
        private string _incomingText;
        private string _outgoingText;
        private string _goneText;
        /// <summary>
        /// Static, so clicks on every protocol tile share this one gate. It is held only while the
        /// click is checked and any cancel runs, never for the length of a test.
        /// </summary>
        private static SemaphoreSlim _clickLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Signalled in PublishEvent just before the publish call. TestCompleted blocks on it, so a
        /// success is never reported before the publish step has begun.
        /// </summary>
        private ManualResetEventSlim _publishStarted;
        private bool _isEnabled;
        private string _instructions;
        /// <summary>
        /// Only TestCompleted takes this lock, around its success report and cancel.
        /// </summary>
        private readonly object _lock = new object();
        private bool _testCancelled;
        private IAuthenticator _authenticator;
        private CurrentUserTenantInfoProvider _tenantInfoProvider;
        private ServiceBusProvider _serviceBusProvider;

        public ServiceBusProtocolViewModel(ServiceBusTransportType protocol, string instructions, Brush backgroundBrush,
            IUserInfoProvider userInfoProvider, TenancyServiceClient tenancyServiceClient,
            string appName, IApplicationRequirements requirements, Action<ServiceBusProtocolViewModel> testActivated, Action<ServiceBusProtocolViewModel, bool> testCompleted)
        {
            _protocol = protocol;
            _instructions = instructions;
            _backgroundBrush = backgroundBrush;
            _userInfoProvider = userInfoProvider;
            _tenancyServiceClient = tenancyServiceClient;
            _appName = appName;
            _requirements = requirements;
            _testActivated = testActivated;
            _testCompleted = testCompleted;
            // AmqpWebSockets is shown on two lines. Other values show their enum name in upper
            // case, so AmqpTcp shows as AMQPTCP.
            if (protocol == ServiceBusTransportType.AmqpWebSockets)
            {
                ProtocolName = "AMQP\nWEBSOCKETS";
            }
            else
            {
                ProtocolName = _protocol.ToString().ToUpper();
            }

            // Each instance logs to the console and to a daily rolling file named from the app
            // alias and the protocol. The path is relative to the working directory, each file is
            // capped at 1024 * 1024 * 1024 bytes (1 GiB), and 31 files are kept.
            _log = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console()
                .WriteTo.File($"logs\\ServiceBus-{_requirements.ApplicationNameAlias}-{_protocol}.log",
                    fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31, rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
        
        public string ProtocolName
        {
            get => _protocolName;
            set => Set(ref _protocolName, value);
        }

        public bool AwaitingTestResults
        {
            get => _awaitingTestResults;
            set
            {
                // Set returns true only when the value actually changed, so the derived property
                // is raised only then.
                if (Set(ref _awaitingTestResults, value))
                    NotifyOfPropertyChange(nameof(NotAwaitingTestResults));
            } 
        }

        public bool NotAwaitingTestResults
        {
            get => !AwaitingTestResults;
        }

        public bool IsTestSuccessful
        {
            get => _isTestSuccessful;
            set
            {
                if (Set(ref _isTestSuccessful, value))
                    NotifyOfPropertyChange(nameof(IsTestUnsuccessful));
            } 
        }

        public bool IsTestUnsuccessful => !IsTestSuccessful;

        public string Instructions { get => _instructions;
            set => Set(ref _instructions, value); }

        public bool TestCancelled
        {
            get => _testCancelled;
            set => Set(ref _testCancelled, value);

        }

        public double TestPercentage
        {
            get => _testPercentage;
            set => Set(ref _testPercentage, value);
        }

        public string OutgoingText
        {
            get => _outgoingText;
            set => Set(ref _outgoingText, value);
        }

        public string GoneText
        {
            get => _goneText;
            set => Set(ref _goneText, value);
        }

        public string IncomingText
        {
            get => _incomingText;
            set => Set(ref _incomingText, value);
        }
        public bool SendTestMessageIsVisible
        {
            get => _sendTestMessageIsVisible;
            set => Set(ref _sendTestMessageIsVisible, value);
        }

        public bool TestServiceBusIsVisible
        {
            get => _testServiceBusIsVisible;
            set => Set(ref _testServiceBusIsVisible, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => Set(ref _isEnabled, value);
        }

        public Brush BackgroundBrush
        {
            get => _backgroundBrush;
            set => Set(ref _backgroundBrush, value);
        }

        private async Task StartTest()
        {
            IsTestSuccessful = true;
            TestCancelled = false;
            // Created before the subscription starts, so an event that arrives early makes
            // TestCompleted wait for this run's publish rather than finding a stale or null event.
            _publishStarted = new ManualResetEventSlim(false);
            AwaitingTestResults = true;
            _testCancellation = new CancellationTokenSource();

            if(await SubscribeToServiceBus())
                await PublishEvent();
        }

        /// <summary>
        /// Configures the Service Bus connections with the given user information and environment.
        /// </summary>
        private async Task ConfigureServiceBusConnections()
        {
            // Progress moves in steps of 25: set-up here, 50 once subscribed, 75 when publishing,
            // and 100 on success.
            TestPercentage = 25;
            LogOutput(Resources.ServiceBus_Initialize);

            // The tenancy lookup runs without credentials. The tenant's "KvStorage" service
            // resource it returns is what the user authenticator is built against.
            _tenancyServiceClient.UseAnonymous();
            _tenantInfoProvider = new CurrentUserTenantInfoProvider(_userInfoProvider.User.TenantInfo);
            var tenancyServiceResource = (await _tenancyServiceClient.Tenants.GetPublicAsync(_userInfoProvider.User.TenantId)).ServiceResource("KvStorage");
            _authenticator = new PelsaVik.Client.Auth.UserAuthenticator(_userInfoProvider, tenancyServiceResource);

            // The listener and the publisher share this one client provider, so both use the same
            // authenticator, tenant info and transport.
            var clientProvider = new ServiceBusClientProvider(client: new ArcFmServices(new ArcFmServicesConfig(_authenticator, _tenantInfoProvider)), 
                serviceBusConfig: new ServiceBusConfiguration{ TransportType = _protocol == ServiceBusTransportType.AmqpWebSockets ? ServiceBusTransportType.AmqpWebSockets : ServiceBusTransportType.AmqpTcp});

            _serviceBusListener =
                    new ServiceBusListener(_appName, clientProvider);

            _serviceBusProvider = new ServiceBusProvider(clientProvider);
        }

        /// <summary>
        /// Subscribes to a service bus and handles incoming events.
        /// </summary>
        /// <returns>True if the subscription is successful, otherwise false.</returns>
        private async Task<bool> SubscribeToServiceBus()
        {
            try
            {
                await ConfigureServiceBusConnections();
                // The handler calls TestCompleted when the published TestEvent comes back through
                // this app's subscription to the "JobServices" topic for this tenant.
                await _serviceBusListener.SubscribeToEvent<TestEvent>(new HandleTest(TestCompleted), _userInfoProvider.User.TenantId, "JobServices");
                TestPercentage = 50;
                LogOutput(Resources.ServiceBus_Connected);

                // Swaps the tile buttons once the subscription is live.
                SendTestMessageIsVisible = true;
                TestServiceBusIsVisible = false;

                return true;
            }
            catch (Exception e)
            {
                // A failed set-up or subscription ends the run here and reports failure, and
                // PublishEvent is not called.
                ChangeStatusText(Resources.ServiceBus_StartFailed);
                _log.Error(string.Format(Resources.ServiceBus_StartFailed_Format, e.Message));
                IsTestSuccessful = false;
                AwaitingTestResults = false;
                _testCompleted?.Invoke(this, IsTestSuccessful);
                return false;
            }
        }
        
        private async Task PublishEvent()
        {
            LogOutput(Resources.ServiceBus_SendTestResults);
            TestPercentage = 75;
            // Set before publishing, because the event can come back before PublishMessage's task
            // has even completed.
            _publishStarted.Set();
            // The publish is not awaited directly. It is raced against a 60 s timer so that a hung
            // send still ends the run.
            var publishTask = _serviceBusProvider.PublishMessage<TestEvent>(
                _userInfoProvider.User.TenantId,
                new TestEvent($"Test message over {_protocol.ToString().ToUpper()}!")
                {
                    WorkflowSessionId = Guid.NewGuid().ToString()
                }, topicName: "JobServices");
            // Shares _testCancellation with the cancel and success paths. Cancelling it ends this
            // wait without reporting a failure.
            var timeoutTask = Task.Delay(60000, _testCancellation.Token);
            
            // WhenAny does not throw when the publish faults; the checks below inspect both tasks
            // instead.
            await Task.WhenAny(timeoutTask, publishTask);

            // The publish counts as failed if it threw, or if the 60 s timer ran out on its own,
            // not if it was cancelled.
            if ((timeoutTask.IsCompleted && !publishTask.IsCompleted) || publishTask.IsFaulted)
            {
                AwaitingTestResults = false;
                if(!timeoutTask.IsCanceled)
                {
                    IsTestSuccessful = false;
                    _testCompleted?.Invoke(this,IsTestSuccessful);
                    // When the publish faulted, publishTask.Exception holds its
                    // AggregateException. After a timeout with the send still running, it holds
                    // none.
                    _log.Error(publishTask.Exception, "Publishing the test event failed");
                    LogOutput(Resources.ServiceBus_SendFailed);
                    // Stopping the listener drops the subscription, so no handler runs for this
                    // run any more.
                    await _serviceBusListener.Stop();
                }

            }
            else
            {
                LogOutput(Resources.ServiceBus_AwaitingTestResults);

                try
                {
                    // Waits up to 60 s for the event to come back. TestCompleted cancels
                    // _testCancellation on success, which lands in the empty catch and ends quietly.
                    await Task.Delay(60000, _testCancellation.Token);
                    // Still true only if neither TestCompleted nor a cancel ended the run during
                    // the full 60 s.
                    if (AwaitingTestResults)
                    {
                        LogOutput(Resources.ServiceBus_RecieveFailed);
                        AwaitingTestResults = false;
                        IsTestSuccessful = false;
                        _testCompleted?.Invoke(this, IsTestSuccessful);
                        // A late event then finds the run ended and reports nothing.
                        _testCancellation.Cancel();
                        await _serviceBusListener.Stop();
                    }
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        private async Task CancelServiceBusConnection()
        {
            // Clears the in-progress flag first, so a click that comes right after this starts a
            // new run rather than cancelling again.
            AwaitingTestResults = false;
            TestCancelled = true;
            TestPercentage = 0;
            OutgoingText = "";
            IncomingText = "";
            // A cancelled run is reported as unsuccessful.
            IsTestSuccessful = false;
            _testCompleted?.Invoke(this, IsTestSuccessful);
            // Ends whichever 60 s wait PublishEvent is in, and keeps a later TestCompleted
            // delegate from starting.
            _testCancellation?.Cancel();
            SendTestMessageIsVisible = false;
            TestServiceBusIsVisible = true;
            await _serviceBusListener.Stop();
        }

        private async Task TestCompleted()
        {
            // If _testCancellation is already cancelled, Task.Run never runs the delegate, so an
            // event arriving after a cancel or finish reports nothing.
            await Task.Run(async () =>
            {
                try
                {
                    // Blocks a thread-pool thread until PublishEvent has signalled. In practice
                    // this covers only the short gap between subscribing and publishing.
                    _publishStarted.Wait();
                    LogOutput(string.Format(Resources.ServiceBus_Success_Format, _protocol.ToString().ToUpper()));
                    TestPercentage = 100;
                    // Keeps concurrent TestCompleted calls from interleaving the flag changes, the
                    // report and the cancel.
                    lock (_lock)
                    {
                        AwaitingTestResults = false;
                        IsTestSuccessful = true;
                        _testCompleted?.Invoke(this, IsTestSuccessful);
                        _testCancellation.Cancel();
                    }

                    await _serviceBusListener.Stop();
                    // After a 600 ms pause, the status lines shift up one slot and the middle line
                    // is cleared.
                    await Task.Delay(600);
                    GoneText = OutgoingText;
                    OutgoingText = "";
                }
                catch (Exception e)
                {
                    _log.Error(e, "TestCompleted errors");
                    // Rethrown after logging, so the task returned here faults.
                    throw;
                }
                
            }, _testCancellation.Token);
        }

        /// <summary>
        /// Completes at once without reading the message.
        /// </summary>
        public Task MessageReceived(TestMessageReceived message)
        {
            return Task.CompletedTask;
        }

        private void LogOutput(string output)
        {
            _log.Information(output);
            ChangeStatusText(output);
        }

        /// <summary>
        /// Scrolls three status lines up by one. With Gone A, Outgoing B and Incoming C, a new line
        /// D gives Gone B, Outgoing C and Incoming D.
        /// </summary>
        private void ChangeStatusText(string newValue)
        {
            GoneText = OutgoingText;
            OutgoingText = IncomingText;
            IncomingText = newValue;
        }

        /// <summary>
        /// Acts as a toggle. A click during a run cancels that run and returns; otherwise the lock
        /// is released and a new run starts.
        /// </summary>
        public async Task ProtocolClicked()
        {
            await _clickLock.WaitAsync();
            try
            {
               
                if (AwaitingTestResults)
                {
                     await CancelServiceBusConnection();
                     return;
                }

            }
            finally
            {
                _clickLock.Release();
            }

            // Called after the finally block, so the static click lock is not held while the test
            // runs.
            await RunTest();
        }

        /// <summary>
        /// A null or whitespace outputFolder keeps the current logger and its path.
        /// </summary>
        public async Task RunTest(string outputFolder = null)
        {
            if (!string.IsNullOrWhiteSpace(outputFolder))
            {
                // With an output folder, the log for this and later runs goes to that folder in
                // place of the default logs path, and the log it replaces is closed.
                (_log as IDisposable)?.Dispose();
                _log = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.Console()
                    .WriteTo.File($"{Path.Combine(outputFolder, $"ServiceBus-{_requirements.ApplicationNameAlias}-{_protocol}.log")}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31, rollingInterval: RollingInterval.Day)
                    .CreateLogger();
            }

            // Records the Windows account the test runs under.
            _log.Information("Currently running as: " + WindowsIdentity.GetCurrent().Name);

            _testActivated?.Invoke(this);
            // StartTest runs on a thread-pool thread, so the bound properties are changed off the
            // calling thread.
            await Task.Run(async () =>
            {
                await StartTest();
            });
        }


    }

    /// <summary>
    /// Knows only the current user's tenant. It matches the requested id case-insensitively and
    /// returns null for any other tenant.
    /// </summary>
    internal class CurrentUserTenantInfoProvider : ITenantInfoProvider
    {
        private readonly ITenantInfo _userTenant;
        public CurrentUserTenantInfoProvider(ITenantInfo userTenant)
        {
            _userTenant = userTenant;
        }

        public ITenantInfo GetTenantInfo(string tenantId)
        {
            if (tenantId.Equals(_userTenant.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                return _userTenant;
            }

            return null;
        }
    }

    /// <summary>
    /// Payload of the round trip. It is serialized with the JSON names "workflowSessionId" and
    /// "message", and Message is set only by the constructor.
    /// </summary>
    class TestEvent : IEvent
    {
        public TestEvent(string message)
        {
            Message = message;
        }

        [JsonProperty("workflowSessionId")]
        public string WorkflowSessionId { get; set; }

        [JsonProperty("message")]
        public string Message { get; }
    }

    /// <summary>
    /// Wraps TestCompleted as the subscription handler for TestEvent.
    /// </summary>
    class HandleTest : IHandleEventWithContext<TestEvent>
    {
        private Func<Task> _testCompleted;

        public HandleTest(Func<Task> testCompleted)
        {
            _testCompleted = testCompleted;
        }

        public Task<HandleResult> Handle(TestEvent message, EventContext context)
        {
            // The task returned by the callback is not awaited. Handle reports Success at once
            // while TestCompleted carries on by itself.
            _testCompleted.Invoke();

            return Task.FromResult(HandleResult.Success);
        }
    }
}
