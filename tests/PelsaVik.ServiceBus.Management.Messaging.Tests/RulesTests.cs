/*
 * Checks static helpers and option arithmetic without a bus: how ServiceBusListener.TryAction
 * retries and gives up, how ParsedType splits and matches type names, how
 * HandlerHelpers.BuildExceptionDetails indents nested exceptions, and how
 * ServiceBusHealthCheckOptions.TotalDelay scales with the tenant count.
 */
using System.Diagnostics;
using Xunit;

namespace PelsaVik.ServiceBus.Management.Messaging.Tests;

public class TryActionTests
{
    [Fact]
    public async Task A_failing_action_is_retried_until_it_succeeds()
    {
        var calls = 0;

        // The action throws on its first call and succeeds on the second, so with 2 as the last
        // argument TryAction returns normally after exactly two calls.
        await ServiceBusListener.TryAction(() => ++calls == 1 ? throw new InvalidOperationException("first") : Task.CompletedTask, true, 2);

        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task The_last_error_is_thrown_when_every_attempt_fails_without_a_wait_after_the_last()
    {
        var calls = 0;
        var watch = Stopwatch.StartNew();

        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ServiceBusListener.TryAction(() => throw new InvalidOperationException("attempt " + ++calls), true, 1));

        // With one attempt the single error is rethrown as is, and finishing in under a second
        // shows no wait follows the final attempt.
        Assert.Equal("attempt 1", thrown.Message);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Giving_up_is_silent_when_not_asked_to_throw()
    {
        var calls = 0;

        // Passing false makes TryAction swallow the failure after its single attempt.
        await ServiceBusListener.TryAction(() => { calls++; throw new InvalidOperationException(); }, false, 1);

        Assert.Equal(1, calls);
    }
}

public class MessageRulesTests
{
    [Fact]
    public void A_parsed_type_matches_only_the_full_name_it_was_given()
    {
        // The assembly part after the comma is left out of NameWithNamespace, and Name is its last
        // dotted segment.
        var parsed = ParsedType.Parse("Ns.Events.Created, Events");

        Assert.Equal("Created", parsed.Name);
        Assert.Equal("Ns.Events.Created", parsed.NameWithNamespace);
        Assert.False(parsed.IsEquivalent(typeof(Probe)));
        Assert.True(ParsedType.Parse(typeof(Probe).FullName).IsEquivalent(typeof(Probe)));
        // A whitespace-only input yields a null FullName.
        Assert.Null(ParsedType.Parse(" ").FullName);
    }

    [Fact]
    public void Exception_details_walk_every_inner_exception()
    {
        var ex = new AggregateException(new InvalidOperationException("a"), new ArgumentException("b", new TimeoutException("c")));

        // Each nesting level adds four dashes before the arrow, so TimeoutException, inside
        // ArgumentException inside the aggregate, gets eight.
        var lines = HandlerHelpers.BuildExceptionDetails(ex, e => e.Message, true)
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(4, lines.Length);
        Assert.StartsWith("► [AggregateException]", lines[0]);
        Assert.Equal("----► [InvalidOperationException] a", lines[1]);
        Assert.Equal("----► [ArgumentException] b", lines[2]);
        Assert.Equal("--------► [TimeoutException] c", lines[3]);
    }

    [Fact]
    public void The_health_cycle_grows_with_the_tenants()
    {
        var options = new ServiceBusHealthCheckOptions
        {
            MinCycleTime = TimeSpan.FromMinutes(30), MessageReceivedThreshold = TimeSpan.FromMinutes(10)
        };

        // Both values fit the larger of MinCycleTime and tenant count times
        // MessageReceivedThreshold: 2 × 10 = 20 stays below 30, while 5 × 10 = 50 exceeds it.
        Assert.Equal(TimeSpan.FromMinutes(30), options.TotalDelay(2));
        Assert.Equal(TimeSpan.FromMinutes(50), options.TotalDelay(5));
    }

    /// <summary>
    /// As a nested class its FullName is "…MessageRulesTests+Probe", which "Ns.Events.Created" does
    /// not match.
    /// </summary>
    private class Probe;
}
