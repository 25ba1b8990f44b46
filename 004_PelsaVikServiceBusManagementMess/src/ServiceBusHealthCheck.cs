/*
 * Checks per tenant that a message published to the default topic comes back through a
 * subscription, and records when it arrived. Each test subscribes a temporary handler, publishes a
 * HealthCheckEvent, and waits for the handler to store a timestamp in _results. After StartDelay,
 * a background loop snapshots the tenant list each cycle, and a timer tests one tenant per
 * TenantProcessingTrigger tick for a cycle lasting TotalDelay. GetStatusForTenant turns the age of
 * a tenant's result into a status and, once the result is stale, starts an extra test. Tenant list
 * events and Dispose change shared state while the loop runs.
 */
using System.Collections.Concurrent;

using Serilog;

using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.Services.Common.Messaging;

using Newtonsoft.Json;


namespace PelsaVik.ServiceBus.Management.Messaging;

public record TestStatus{
    
    /// <summary>
    /// TimeStamp is DateTimeOffset.MinValue when there is no result to report.
    /// </summary>
    public TestStatusType StatusType { get; }
    public string         Message    { get; }
    public DateTimeOffset TimeStamp  { get; }

    internal TestStatus(TestStatusType statusType, string message, DateTimeOffset time) {
        StatusType = statusType;
        Message    = message;
        TimeStamp  = time;
    }
}


public class ServiceBusHealthCheckOptions {

    /// <summary>
    /// Minimum cycle length, and also the age after which a status call triggers a retest.
    /// </summary>
    public  TimeSpan MinCycleTime                { get; set; } = TimeSpan.FromHours(12);
    /// <summary>
    /// Time allowed for a message to come back, the per-tenant share of a cycle, and the grace
    /// period before a status turns to Error.
    /// </summary>
    public  TimeSpan MessageReceivedThreshold    { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Interval between timer ticks; each tick tests one tenant.
    /// </summary>
    public  TimeSpan TenantProcessingTrigger     { get; set; } = TimeSpan.FromMinutes(10);
    public  TimeSpan StartDelay                  { get; set; } = TimeSpan.FromHours(1);
    
    /// <summary>
    /// The cycle is the larger of MinCycleTime and one threshold per tenant. With the defaults, 50
    /// tenants give max(720, 500) minutes, which is 12 hours. 100 tenants give 1000 minutes, about
    /// 16.7 hours.
    /// </summary>
    public  TimeSpan TotalDelay(int totalTenants) => TimeSpan.FromMilliseconds((int)Math.Max(MinCycleTime.TotalMilliseconds, MessageReceivedThreshold.TotalMilliseconds * totalTenants));
}

internal class HealthTestHandler : IHandleEventWithContext<HealthCheckEvent> {
    private readonly Action<string, MessageReceivedInformation> _action;

    public HealthTestHandler(Action<string, MessageReceivedInformation> action) {
        _action = action;
    }

    public Task<HandleResult> Handle(HealthCheckEvent message, EventContext context) {
        // Records the time the message arrived, under the tenant from the event context, not from
        // the message body.
        _action(context.TenantId, new MessageReceivedInformation(DateTimeOffset.UtcNow));
        
        return Task.FromResult(HandleResult.Success);
    }
}

internal record MessageReceivedInformation(DateTimeOffset ReceivedTimestamp);

public class ServiceBusHealthCheck : IDisposable {
    private readonly          List<string>                   _tenantIdList;
    private readonly          ServiceBusProvider             _provider;
    private readonly          IServiceBusClientProvider      _serviceBusClientProvider;
    private readonly          ServiceBusConfiguration        _serviceBusConfiguration;
    private readonly          ServiceBusHealthCheckOptions   _options;
    
    private                   CancellationTokenSource        _cancellation;
    /// <summary>
    /// A null value means the tenant is known but not yet tested. A missing key means the tenant is
    /// unknown.
    /// </summary>
    private readonly          ConcurrentDictionary<string, MessageReceivedInformation> _results = new ();
    /// <summary>
    /// Serializes the retests started by status calls. Tests started by the loop do not take this
    /// semaphore.
    /// </summary>
    private readonly          SemaphoreSlim                  _semaphore = new(1, 1);
    /// <summary>
    /// Holds, per tenant, when a status-triggered retest began. No new retest starts for that
    /// tenant until MessageReceivedThreshold has passed.
    /// </summary>
    private readonly          ConcurrentDictionary<string, Lock> _additionalProcessors = new();

    public ServiceBusHealthCheck(IServiceBusClientProvider serviceBusClientProvider, ServiceBusConfiguration serviceBusConfiguration, ITenantListSubscriber tenantListSubscriber) : this(serviceBusClientProvider, serviceBusConfiguration, tenantListSubscriber.TenantIds, new ServiceBusHealthCheckOptions()) {
        tenantListSubscriber.TenantAdded   += (sender, args) => {
            // A new tenant joins the next cycle's snapshot and reports NotReported until it is
            // tested.
            lock (_tenantIdList) _tenantIdList.Add(args.TenantId);
            _results[args.TenantId] = null;
        };

        tenantListSubscriber.TenantRemoved += (sender, args) => { lock (_tenantIdList) _tenantIdList.Remove(args.TenantId); };
    }

    public ServiceBusHealthCheck(IServiceBusClientProvider serviceBusClientProvider, ServiceBusConfiguration serviceBusConfiguration, IEnumerable<string> tenantIdList) : this(serviceBusClientProvider, serviceBusConfiguration, tenantIdList, new ServiceBusHealthCheckOptions()) { }
    
    public ServiceBusHealthCheck(IServiceBusClientProvider serviceBusClientProvider, ServiceBusConfiguration serviceBusConfiguration, IEnumerable<string> tenantIdList, ServiceBusHealthCheckOptions options) {
        _serviceBusClientProvider = serviceBusClientProvider;
        _serviceBusConfiguration  = serviceBusConfiguration;
        _options = options;
        // Copied into a list the class owns, so tenant events can add and remove entries under a
        // lock.
        _tenantIdList             = tenantIdList.ToList();
        _provider                 = new ServiceBusProvider(serviceBusClientProvider);

        foreach (var tenantId in _tenantIdList) {
            _results[tenantId] = null;
        }
        _cancellation       = new CancellationTokenSource();

        // The loop starts on the thread pool after StartDelay, and the constructor returns at
        // once. If the object is disposed before then, the loop sees cancellation and exits
        // immediately.
        Task.Delay(options.StartDelay)
            .ContinueWith(_ => {
#pragma warning disable CS4014
                //Let this run forever and ignore errors
                Task.Run(StartHealthCheckLoop);
#pragma warning restore CS4014
            });
    }

    public TestStatus GetStatusForTenant(string tenantId) {
        if (!_results.ContainsKey(tenantId)) {
            return new TestStatus(TestStatusType.Error, "No Data", DateTimeOffset.MinValue);
        }

        if (_results[tenantId] == null) {
            return new TestStatus(TestStatusType.NotReported, "Have not run test yet", DateTimeOffset.MinValue);
        }

        var result = _results[tenantId];
        // A result older than MinCycleTime starts a retest in the background. It stays Success
        // until it is older than the cycle, which grows with the tenants, plus the
        // MessageReceivedThreshold grace period.
        if (result.ReceivedTimestamp < DateTimeOffset.UtcNow.Subtract(_options.MinCycleTime)) {
            // With the defaults and 10 tenants, the limit is 12 hours plus 10 minutes. A result
            // between 12 hours and 12 hours 10 minutes old still reports Success and triggers a
            // retest. An older result reports Error.
            if (result.ReceivedTimestamp < DateTimeOffset.UtcNow.Subtract(_options.TotalDelay(_tenantIdList.Count).Add(_options.MessageReceivedThreshold))) {
                return new TestStatus(TestStatusType.Error, "Did not receive message within time limit", result.ReceivedTimestamp);
            }

            // The retest is fire-and-forget, and the status returned below does not wait for it.
            Task.Run(async () => {
                // A quick check without the semaphore, repeated under it because another retest
                // may have set the marker while this one waited.
                if (_additionalProcessors.ContainsKey(tenantId) && !_additionalProcessors[tenantId].HasExpired) return;
                
                await _semaphore.WaitAsync().ConfigureAwait(false);
                
                try {
                    if (_additionalProcessors.ContainsKey(tenantId) && !_additionalProcessors[tenantId].HasExpired) return;
                    
                    // The marker is set before testing, so status calls made during the test do
                    // not queue another retest for this tenant.
                    _additionalProcessors[tenantId] = Lock.Now(tenantId, _options.MessageReceivedThreshold);

                    await ProcessTenant(tenantId);
                }
                finally {
                    _semaphore.Release();
                }
            });
        }
        
        return new TestStatus(TestStatusType.Success, "", result.ReceivedTimestamp);
    }

    internal class Lock {
        TimeSpan      _threshold;
        public static Lock Now(string tenantId, TimeSpan threshold) => new Lock {
            TenantId  = tenantId, 
            Time      = DateTimeOffset.Now, 
            _threshold = threshold
        };

        /// <summary>
        /// Both Time and this comparison use local DateTimeOffset.Now, so the threshold is measured
        /// consistently.
        /// </summary>
        public bool           HasExpired => Time.Add(_threshold) < DateTimeOffset.Now;
        public string         TenantId   { get; private set; }
        public DateTimeOffset Time       { get; private set; }
    }

    private async Task StartHealthCheckLoop() {
        while (!_cancellation.IsCancellationRequested) {
            ConcurrentQueue<string> queue;
            // Tenants added or removed during a cycle take effect only in the next cycle's
            // snapshot.
            lock (_tenantIdList) queue = new ConcurrentQueue<string>(_tenantIdList);

            Log.Debug("Health loop begin Delay => {@Delay} Started=> {@Start} Total processing Window=> {@TotalDelay}", _options.TenantProcessingTrigger, DateTime.Now, _options.TotalDelay(_tenantIdList.Count));

            // The first tick comes one interval after the cycle starts, so the first tenant is
            // tested TenantProcessingTrigger into the cycle.
            var processingTenantsTimer = new System.Timers.Timer(_options.TenantProcessingTrigger.TotalMilliseconds);
            // Timer callbacks can overlap if a test outlasts the trigger interval, so they share
            // a concurrent queue, and a failed test is logged rather than thrown from async void.
            processingTenantsTimer.Elapsed += async (_, _) => {
                
                // Once the snapshot is empty, the timer stops and the cycle waits out the rest of
                // TotalDelay.
                if (!queue.TryDequeue(out var tenantId)) {
                    processingTenantsTimer.Stop();
                    Log.Debug("Nothing to do wait for next run");
                    return;
                }

                try {
                    await ProcessTenant(tenantId);
                }
                catch (Exception e) {
                    Log.Error(e, "Health test failed {@TenantId}", tenantId);
                }
            };
            processingTenantsTimer.Start();
            
            // Cancelling _cancellation makes this throw and ends the loop, and the timer stops with it.
            try {
                // The wait is recomputed from the current tenant count, which can differ from the
                // snapshot.
                await Task.Delay(_options.TotalDelay(_tenantIdList.Count), _cancellation.Token);
            }
            finally {
                // Disposing the timer stops further ticks, but a test already running carries on.
                processingTenantsTimer.Dispose();
            }
            
            Log.Debug("Health loop Complete At => {@Completed}", DateTime.Now);
        }
    }

    /// <summary>
    /// Runs one round-trip test for a tenant. It subscribes a temporary subscription that is
    /// auto-deleted after 10 idle minutes, publishes the event, and waits up to
    /// MessageReceivedThreshold for the handler to cancel tokenSource. It then pauses briefly and
    /// stops the listener.
    /// </summary>
    private async Task ProcessTenant(string tenantId) {
        Log.Information("Processing {@TenantId}", tenantId);
                        
        var tokenSource = new CancellationTokenSource();
        
        var listener = new ServiceBusListener(
            "HealthTest", 
            _serviceBusClientProvider,
            new CustomSubscriptionProvider(_serviceBusClientProvider, null, options => {
                options.AutoDeleteOnIdle = TimeSpan.FromMinutes(10);
                options.UserMetadata     = "This is a temporary test subscription and can be deleted";
            }));
                        
        var handler = new HealthTestHandler((receivedTenantId, testResult) => {
            Log.Debug("Event raised {@TenantId}", tenantId);
            _results[receivedTenantId] = testResult;
            tokenSource.Cancel();
        });
            
        // Subscribing happens before publishing, so the test message can be delivered to this
        // subscription.
        await listener.SubscribeToEvent(handler, tenantId, ServiceBusListener.DefaultTopicPath, CreateUniqueName());

        await PublishMessage(tenantId);
        
        try {
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(tokenSource.Token, _cancellation.Token);
            // If this delay completes, no message arrived in time and _results keeps its older
            // value, which then ages toward Error. Cancellation from the handler or from Dispose
            // ends the delay with TaskCanceledException.
            await Task.Delay(_options.MessageReceivedThreshold, linkedSource.Token);
            Log.Warning("Did not handle event for {@TenantId} within {@MessageReceivedThreshold}", tenantId, _options.MessageReceivedThreshold);
        }
        catch (TaskCanceledException) {
            Log.Information("Handled message for {@TenantId}", tenantId);
        }

        try {
            await Task.Delay(1000, _cancellation.Token);
        }
        catch (TaskCanceledException) {
            //ignore, but give the service bus time to delete the subscription
        }

        await listener.Stop();
    }

    /// <summary>
    /// Failures are logged rather than thrown, so ProcessTenant still waits the full threshold and
    /// logs a timeout.
    /// </summary>
    private async Task PublishMessage(string tenantId) {
        try {
            await _provider.PublishMessage(tenantId, new HealthCheckEvent{
                WorkflowSessionId = Guid.NewGuid().ToString()
            }, null, ServiceBusListener.DefaultTopicPath).ConfigureAwait(false);
        }
        #pragma warning disable CA1031
        catch (Exception e) {
            Log.Error(e, "PublishMessage failed {@TenantId}", tenantId);
        }
        #pragma warning restore CA1031
    }
    
    private static string CreateUniqueName() {
        // ExpandEnvironmentVariables returns the pattern unchanged when the variable is unset, and
        // that case becomes an empty string. Otherwise the site name is lowercased and a fixed
        // prefix is removed.
        var env = (Environment.ExpandEnvironmentVariables("%WEBSITE_SITE_NAME%") == "%WEBSITE_SITE_NAME%" 
            ? ""
            : Environment.ExpandEnvironmentVariables("%WEBSITE_SITE_NAME%")).ToLower().Replace("arcfm-", "");

        if (string.IsNullOrWhiteSpace(env)) {
            // The machine name, the process id and, when present, the site name go into the
            // subscription name, so separate instances use separate subscriptions.
            return PathFactory.SubscriptionNameFor("HT_" + Environment.MachineName, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
        }
        
        return PathFactory.SubscriptionNameFor("HT_" + Environment.MachineName, env, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
    }
    
    public void Dispose() {
        // Cancelling ends the loop's cycle wait and any test waits that use _cancellation.
        _cancellation?.Cancel();
        _semaphore?.Dispose();
    }
}
