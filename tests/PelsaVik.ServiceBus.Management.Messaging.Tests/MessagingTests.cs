/*
 * Runs ServiceBusListener and ServiceBusProvider end to end on a Bus fixture, passing the same
 * bus.Clients to both so that what the provider publishes or sends reaches the handlers the
 * listener subscribed. Each test awaits its subscriptions before publishing, waits for the first
 * delivery with Within, asserts on the message and its context, then stops the listener. The cases
 * cover completion, the AmqpWebSockets transport, dead-lettering by the handler and after repeated
 * failures, commands for the shared tenant, multicast subscriptions, stopping and resubscribing,
 * and using entities that already exist through the Nothing providers.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using PelsaVik.Services.Common.Messaging;
using Xunit;

namespace PelsaVik.ServiceBus.Management.Messaging.Tests;

public class MessagingTests
{
    [Fact]
    public async Task A_published_event_reaches_its_handler_and_is_completed()
    {
        // await using disposes the bus when the test exits, including when an assertion throws
        // first.
        await using var bus = new Bus();
        var listener = new ServiceBusListener("inspections", bus.Clients);
        var handler = new EventRecorder<PoleInspected>();
        // The subscription is awaited before publishing so the event has a subscription to land
        // in.
        await listener.SubscribeToEvent(handler, "t1");

        await new ServiceBusProvider(bus.Clients).PublishMessage("t1", new PoleInspected { Pole = "P-7" });

        var (message, context) = await handler.First.Within();
        Assert.Equal("P-7", message.Pole);
        Assert.Equal("t1", context.TenantId);
        Assert.Equal("t1", context.AffectedTenantId);
        Assert.True(context.SubscriptionProperties.RequiresSession);
        // Counting only after Stop means a redelivery before shutdown would show up as a second
        // entry, so a single entry shows the message was completed.
        await listener.Stop();
        Assert.Single(handler.Received);
    }

    [Fact]
    public async Task A_published_event_reaches_its_handler_over_AMQP_over_WebSockets()
    {
        // Same round trip as the first test, with only the bus transport changed to
        // AmqpWebSockets.
        await using var bus = new Bus(ServiceBusTransportType.AmqpWebSockets);
        var listener = new ServiceBusListener("inspections", bus.Clients);
        var handler = new EventRecorder<PoleInspected>();
        await listener.SubscribeToEvent(handler, "t1");

        await new ServiceBusProvider(bus.Clients).PublishMessage("t1", new PoleInspected { Pole = "P-5" });

        Assert.Equal("P-5", (await handler.First.Within()).Message.Pole);
        await listener.Stop();
    }

    [Fact]
    public async Task A_handler_dead_letters_with_the_error_details()
    {
        await using var bus = new Bus();
        var listener = new ServiceBusListener("inspections", bus.Clients);
        // The handler dead-letters the message through its context, and the exception message
        // becomes the DeadLetterReason checked below.
        var handler = new EventRecorder<PoleInspected>((_, context) => context.DeadLetterMessageAsync(new FormatException("pole id unreadable")));
        await listener.SubscribeToEvent(handler, "t1");

        await new ServiceBusProvider(bus.Clients).PublishMessage("t1", new PoleInspected { Pole = "??" });

        // Waiting for the handler first ensures the dead-letter call was made before the
        // dead-letter queue is read.
        await handler.First.Within();
        var subscription = PathFactory.SubscriptionNameWithDescriptionFor("inspections", typeof(PoleInspected)).subscriptionName;
        var dead = await bus.DeadLetteredAsync(subscription);
        Assert.Equal("pole id unreadable", dead.DeadLetterReason);
        // The properties hold the source path under the "JobServices" topic, the exception text
        // prefixed by its type name in brackets, and the event's full type name.
        Assert.Equal($"JobServices/Subscriptions/{subscription}", dead.ApplicationProperties["DeadLetterSource"]);
        Assert.Contains("[FormatException] pole id unreadable", (string)dead.ApplicationProperties["ExceptionMessage"]);
        Assert.Equal(typeof(PoleInspected).FullName, dead.ApplicationProperties["MessageType"]);
        await listener.Stop();
    }

    [Fact]
    public async Task A_throwing_handler_is_retried_until_the_last_delivery_then_dead_lettered()
    {
        await using var bus = new Bus();
        // The custom provider sets MaxDeliveryCount to 3 on the subscription options, so three
        // failed deliveries lead to dead-lettering.
        var listener = new ServiceBusListener("inspections", bus.Clients,
            new CustomSubscriptionProvider(bus.Clients, null, options => options.MaxDeliveryCount = 3));
        var handler = new EventRecorder<PoleInspected>((_, _) => throw new InvalidOperationException("inspection store offline"));
        await listener.SubscribeToEvent(handler, "t1");

        await new ServiceBusProvider(bus.Clients).PublishMessage("t1", new PoleInspected { Pole = "P-9" });

        // The dead-lettered message is read before the deliveries are counted, so all three
        // attempts have happened by the time Received is checked.
        var dead = await bus.DeadLetteredAsync(PathFactory.SubscriptionNameWithDescriptionFor("inspections", typeof(PoleInspected)).subscriptionName);
        Assert.Equal(3, handler.Received.Count);
        // WillDeadLetterOnFault is true only on the third delivery, the last one MaxDeliveryCount
        // 3 allows.
        Assert.Equal(new[] { false, false, true }, handler.Received.Select(r => r.Context.WillDeadLetterOnFault()));
        Assert.Contains(typeof(InvalidOperationException).FullName, (string)dead.ApplicationProperties["ExceptionType"]);
        await listener.Stop();
    }

    [Fact]
    public async Task A_sent_command_reaches_its_handler_with_the_affected_tenant_for_the_shared_tenant()
    {
        await using var bus = new Bus();
        var listener = new ServiceBusListener("inspections", bus.Clients);
        var handler = new CommandRecorder<InspectPole>();
        // The command handler listens under the shared tenant "pelsavik" while the sent command
        // names "t7", and the context keeps the two apart as TenantId and AffectedTenantId.
        await listener.SubscribeToCommand(handler, "pelsavik");

        await new ServiceBusProvider(bus.Clients).SendAsync("pelsavik", new InspectPole { Pole = "P-8", TenantId = "t7" });

        var (message, context) = await handler.First.Within();
        Assert.Equal("P-8", message.Pole);
        Assert.Equal("pelsavik", context.TenantId);
        Assert.Equal("t7", context.AffectedTenantId);
        // Unlike the last delivery in the retry test, this first delivery of the command reports
        // that a fault would not dead-letter it.
        Assert.False(context.WillDeadLetterOnFault());
        await listener.Stop();
    }

    [Fact]
    public async Task A_multicast_subscription_is_this_process_own_and_gets_every_event()
    {
        await using var bus = new Bus();
        var shared = new EventRecorder<PoleInspected>();
        var multicast = new EventRecorder<PoleInspected>();
        var listener = new ServiceBusListener("inspections", bus.Clients);
        await listener.SubscribeToEvent(shared, "t1");
        // A shared and a multicast subscription for the same event type sit on one listener, and
        // each must receive the one published event.
        await listener.SubscribeToMulticastEvent(multicast, "t1");

        await new ServiceBusProvider(bus.Clients).PublishMessage("t1", new PoleInspected { Pole = "P-1" });

        Assert.Equal("P-1", (await shared.First.Within()).Message.Pole);
        var context = (await multicast.First.Within()).Context;
        Assert.Contains(Environment.ProcessId.ToString(), context.SubscriptionProperties.SubscriptionName);
        // UserMetadata joins listener name, machine name, process id and event type name with
        // dots, e.g. "inspections.HOST.1234.PoleInspected".
        Assert.Equal($"inspections.{Environment.MachineName}.{Environment.ProcessId}.PoleInspected", context.SubscriptionProperties.UserMetadata);
        await listener.Stop();
    }

    [Fact]
    public async Task Stop_closes_the_handlers_and_a_new_subscription_picks_up_what_waited()
    {
        await using var bus = new Bus();
        var provider = new ServiceBusProvider(bus.Clients);
        var listener = new ServiceBusListener("inspections", bus.Clients);
        var stopped = new EventRecorder<PoleInspected>();
        await listener.SubscribeToEvent(stopped, "t1");
        // Stop runs before anything is published, so the "stopped" recorder must stay empty.
        await listener.Stop();

        await provider.PublishMessage("t1", new PoleInspected { Pole = "P-2" });
        // The fixed two-second wait gives a still-running handler time to receive P-2; an empty
        // list afterwards shows Stop closed it.
        await Task.Delay(2000);
        Assert.Empty(stopped.Received);

        var later = new EventRecorder<PoleInspected>();
        // Resubscribing the same listener picks up P-2, which waited in the subscription while no
        // handler ran.
        await listener.SubscribeToEvent(later, "t1");
        Assert.Equal("P-2", (await later.First.Within()).Message.Pole);
        Assert.Empty(stopped.Received);
        await listener.Stop();
    }

    [Fact]
    public async Task The_nothing_providers_use_entities_that_exist_already()
    {
        await using var bus = new Bus();
        var subscription = PathFactory.SubscriptionNameWithDescriptionFor("inspections", typeof(PoleInspected)).subscriptionName;
        var queue = PathFactory.QueuePathWithDescriptionFor(typeof(InspectPole)).queuePath;
        // The subscription under "JobServices" and the command queue are created directly by the
        // admin client with PathFactory's names, since the listener here gets the Nothing
        // providers.
        await bus.Admin.CreateSubscriptionAsync(new CreateSubscriptionOptions("JobServices", subscription));
        await bus.Admin.CreateQueueAsync(queue);
        var listener = new ServiceBusListener("inspections", bus.Clients, new NothingSubscriptionProvider(), new NothingQueueProvider());
        var events = new EventRecorder<PoleInspected>();
        var commands = new CommandRecorder<InspectPole>();
        await listener.SubscribeToEvent(events, "t1");
        await listener.SubscribeToCommand(commands, "t1");

        var provider = new ServiceBusProvider(bus.Clients);
        await provider.PublishMessage("t1", new PoleInspected { Pole = "P-3" });
        await provider.SendAsync("t1", new InspectPole { Pole = "P-4" });

        // With NothingSubscriptionProvider the event context carries no SubscriptionProperties.
        Assert.Null((await events.First.Within()).Context.SubscriptionProperties);
        Assert.Equal("P-4", (await commands.First.Within()).Message.Pole);
        await listener.Stop();
    }
}
