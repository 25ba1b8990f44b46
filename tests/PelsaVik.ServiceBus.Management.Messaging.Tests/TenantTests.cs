/*
 * Covers three tenant-related parts. ServiceBusHealthCheck reports a status per tenant that turns
 * to Success after a round trip and to an error once the result outlives the cycle.
 * MultiTenantKvUpdatesSubscriber serves key values read from a tenant's key-value storage and
 * refreshes them, calling key and folder listeners, when KeyUpdated or KeyDeleted messages arrive
 * on the "kvupdates" topic; KvTenantListSubscriber builds a tenant list on top of it and raises
 * added and removed events. ServiceBusClientProvider hands out clients either from a connection
 * string override shared by all tenants or from a connection string stored per tenant, and refuses
 * tenants without one.
 */
using PelsaVik.KvStorage.Contracts.Messages;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.ServiceBus.Management.Messaging.Exceptions;
using Xunit;

namespace PelsaVik.ServiceBus.Management.Messaging.Tests;

public class HealthCheckTests
{
    [Fact]
    public async Task A_tenant_reports_success_after_its_round_trip_and_error_once_the_result_is_older_than_a_cycle()
    {
        await using var bus = new Bus();
        // A zero StartDelay and a 200 ms trigger start the tenant rounds at once, and one-second
        // cycle and threshold values keep the timing short enough for a test.
        var options = new ServiceBusHealthCheckOptions
        {
            StartDelay = TimeSpan.Zero, TenantProcessingTrigger = TimeSpan.FromMilliseconds(200),
            MinCycleTime = TimeSpan.FromSeconds(1), MessageReceivedThreshold = TimeSpan.FromSeconds(1)
        };
        var check = new ServiceBusHealthCheck(bus.Clients, null, new[] { "t1", "t2", "t3" }, options);
        // Right after construction no round trip has finished, so t1 is NotReported.
        Assert.Equal(TestStatusType.NotReported, check.GetStatusForTenant("t1").StatusType);

        var status = check.GetStatusForTenant("t1");
        // Polls every 200 ms for at most 150 tries, about 30 seconds, until t1 reports Success.
        for (var i = 0; i < 150 && status.StatusType != TestStatusType.Success; i++)
        {
            await Task.Delay(200);
            status = check.GetStatusForTenant("t1");
        }

        Assert.Equal(TestStatusType.Success, status.StatusType);
        // The test relies on no new result arriving after Dispose, so t1's last success only ages
        // from here.
        check.Dispose();
        // Three tenants make a cycle of three seconds, so a result is good for four.
        await Task.Delay(2500);
        Assert.Equal(TestStatusType.Success, check.GetStatusForTenant("t1").StatusType);
        await Task.Delay(2000);
        // 2.5 s plus 2 s makes the last result 4.5 s old, past the four-second window, so t1
        // reports the time-limit error.
        Assert.Equal("Did not receive message within time limit", check.GetStatusForTenant("t1").Message);
    }

    [Fact]
    public void An_unknown_tenant_has_no_data()
    {
        // The one-hour StartDelay keeps any round trip out of this test's span.
        using var check = new ServiceBusHealthCheck(null, null, new[] { "t1" },
            new ServiceBusHealthCheckOptions { StartDelay = TimeSpan.FromHours(1) });

        // "t2" is not a configured tenant, so it gets an Error with "No Data" rather than
        // NotReported.
        var status = check.GetStatusForTenant("t2");

        Assert.Equal(TestStatusType.Error, status.StatusType);
        Assert.Equal("No Data", status.Message);
    }
}

public class KeyValueUpdatesTests
{
    [Fact]
    public async Task Key_and_folder_listeners_are_called_back_on_updates_and_deletes()
    {
        await using var bus = new Bus();
        var tenants = new Tenants();
        // The value is stored before the subscriber exists, so the first GetKey reads visible =
        // true.
        await tenants.PutAsync("t1", "Maps/Layers", new { visible = true });
        var subscriber = new MultiTenantKvUpdatesSubscriber("maps", bus.Clients, tenants.Services, null);
        var updates = new List<KeyUpdate>();
        var key = new TaskCompletionSource<KeyUpdate>();
        var folder = new TaskCompletionSource<KeyUpdate>();
        subscriber.ListenForKeyUpdate("Maps/Layers", "t1", u => { key.TrySetResult(u); return Task.CompletedTask; });
        // The folder listener records every update under "Maps" and completes only on the first
        // deletion.
        subscriber.ListenForFolderUpdate("Maps", "t1", false, u => { lock (updates) updates.Add(u); if (u.WasDeleted) folder.TrySetResult(u); return Task.CompletedTask; });
        Assert.True((bool)(await subscriber.GetKey<Newtonsoft.Json.Linq.JObject>("Maps/Layers", "t1"))["visible"]);

        await tenants.PutAsync("t1", "Maps/Layers", new { visible = false });
        // Changing storage alone leaves GetKey unchanged; the subscriber keeps the earlier value
        // until a KeyUpdated message arrives.
        Assert.True((bool)(await subscriber.GetKey<Newtonsoft.Json.Linq.JObject>("Maps/Layers", "t1"))["visible"]);
        var provider = new ServiceBusProvider(bus.Clients);
        // Key messages go to the "kvupdates" topic; the deleted "Maps/Basemap" lies under the
        // folder but is not the watched key, so only the folder listener sees it.
        await provider.PublishMessage("t1", new KeyUpdated { Key = "Maps/Layers", TenantId = "t1" }, topicName: "kvupdates");
        await provider.PublishMessage("t1", new KeyDeleted { Key = "Maps/Basemap", TenantId = "t1" }, topicName: "kvupdates");

        var update = await key.Within();
        Assert.Equal(("Maps/Layers", "t1", false), (update.Key, update.TenantId, update.WasDeleted));
        Assert.Equal("Maps/Basemap", (await folder.Within()).Key);
        Assert.Contains(updates, u => u.Key == "Maps/Layers" && !u.WasDeleted);
        // After the update message GetKey returns the newly stored visible = false.
        Assert.False((bool)(await subscriber.GetKey<Newtonsoft.Json.Linq.JObject>("Maps/Layers", "t1"))["visible"]);
        // A further ListenForKeyUpdate call, here for the same key and tenant, throws
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => subscriber.ListenForKeyUpdate("Maps/Layers", "t1", _ => Task.CompletedTask));
        await subscriber.Stop();
    }

    [Fact]
    public async Task The_tenant_list_raises_added_and_removed_tenants_when_its_key_changes()
    {
        await using var bus = new Bus();
        var tenants = new Tenants();
        // The tenant list is stored under "Tenants" in the storage of the shared tenant
        // "pelsavik".
        await tenants.PutAsync("pelsavik", "Tenants", new ConfiguredTenants { Tenants = ["t1", "t2"] });
        var subscriber = new MultiTenantKvUpdatesSubscriber("tenancy", bus.Clients, tenants.Services, null);
        var list = new KvTenantListSubscriber(subscriber, "Tenants");
        // Sorting makes the comparison independent of the order TenantIds yields.
        Assert.Equal(new[] { "t1", "t2" }, list.TenantIds.OrderBy(t => t));
        var added = new TaskCompletionSource<string>();
        var removed = new TaskCompletionSource<string>();
        list.TenantAdded += (_, e) => added.TrySetResult(e.TenantId);
        list.TenantRemoved += (_, e) => removed.TrySetResult(e.TenantId);

        // Replacing [t1, t2] with [t2, t3] leaves t2 in both lists, adds t3 and removes t1.
        await tenants.PutAsync("pelsavik", "Tenants", new ConfiguredTenants { Tenants = ["t2", "t3"] });
        // The KeyUpdated message for "Tenants" is what makes the list reread storage and raise its
        // events.
        await new ServiceBusProvider(bus.Clients).PublishMessage("pelsavik", new KeyUpdated { Key = "Tenants", TenantId = "pelsavik" }, topicName: "kvupdates");

        Assert.Equal("t3", await added.Within());
        Assert.Equal("t1", await removed.Within());
        Assert.Equal(new[] { "t2", "t3" }, list.TenantIds.OrderBy(t => t));
        await subscriber.Stop();
    }
}

public class ClientProviderTests
{
    [Fact]
    public async Task The_override_serves_every_tenant_with_one_set_of_clients()
    {
        await using var bus = new Bus();

        var first = await bus.Clients.GetServiceBusClients("t1");

        Assert.Equal(bus.Host.ConnectionString, first.ConnectionString);
        // With the override every tenant gets the very same clients instance, not just an equal
        // connection string.
        Assert.Same(first, await bus.Clients.GetServiceBusClients("t2"));
    }

    [Fact]
    public async Task Concurrent_first_calls_all_get_the_override_clients()
    {
        await using var bus = new Bus();
        var config = new ServiceBusConfiguration { ConnectionStringOverride = bus.Host.ConnectionString };

        // Each of 200 rounds uses a fresh provider and a Barrier that releases two threads
        // together, so their first calls overlap; both must still get one shared instance.
        for (var round = 0; round < 200; round++)
        {
            var provider = new ServiceBusClientProvider(null, serviceBusConfig: config);
            var start = new Barrier(2);
            var clients = await Task.WhenAll(Enumerable.Range(0, 2).Select(i => Task.Run(() => { start.SignalAndWait(); return provider.GetServiceBusClients("t" + i); })));

            Assert.All(clients, c => Assert.Same(clients[0], c));
        }
    }

    [Fact]
    public async Task A_tenant_connection_string_is_read_from_its_key_value_storage()
    {
        await using var bus = new Bus();
        var tenants = new Tenants();
        // No override is configured, so the provider reads the connectionString property of this
        // tenant's "PelsaVik.ServiceBus/General" key.
        await tenants.PutAsync("t1", "PelsaVik.ServiceBus/General", new { connectionString = bus.Host.ConnectionString });
        var provider = new ServiceBusClientProvider(tenants.Services);
        var listener = new ServiceBusListener("inspections", provider);
        var handler = new EventRecorder<PoleInspected>();
        await listener.SubscribeToEvent(handler, "t1");

        await new ServiceBusProvider(provider).PublishMessage("t1", new PoleInspected { Pole = "P-5" });

        Assert.Equal("P-5", (await handler.First.Within()).Message.Pole);
        Assert.Equal(bus.Host.ConnectionString, (await provider.GetServiceBusClients("t1")).ConnectionString);
        await listener.Stop();
    }

    [Fact]
    public async Task A_tenant_without_a_connection_string_is_refused_each_time()
    {
        var tenants = new Tenants();
        // t2 has the key but no connectionString property, while t1 has no key at all; both are
        // refused.
        await tenants.PutAsync("t2", "PelsaVik.ServiceBus/General", new { other = "value" });
        var provider = new ServiceBusClientProvider(tenants.Services);

        var missing = await Assert.ThrowsAsync<MissingConnectionStringException>(() => provider.GetServiceBusClients("t1"));
        await Assert.ThrowsAsync<MissingConnectionStringException>(() => provider.GetServiceBusClients("t2"));

        Assert.Contains("t1", missing.Message);
        // A second call for t1 throws again, so a failed lookup is not kept as a usable result.
        await Assert.ThrowsAsync<MissingConnectionStringException>(() => provider.GetServiceBusClients("t1"));
    }
}
