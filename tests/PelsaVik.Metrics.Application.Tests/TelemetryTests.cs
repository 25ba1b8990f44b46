/*
 * Tests the HTTP handler that logs each request and response locally and reports it as telemetry,
 * and the helpers that time operations as metrics and fill in telemetry context. Handler tests
 * send real requests to a loopback HttpListener started per test instance, whose background loop
 * echoes the method as JSON and answers 404 for /missing; the handler's output is captured through
 * the OnDebug and OnError callbacks and a CapturingChannel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

namespace PelsaVik.Metrics.Application.Tests;

public sealed class DiagnosticLoggingHandlerTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public DiagnosticLoggingHandlerTests()
    {
        // Binding to port 0 lets the system pick a free port, which is then released and handed to
        // the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // Runs until the listener is closed, by Dispose or by a test that needs the connection to
        // fail.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"echo\":\"" + context.Request.HttpMethod + "\"}");
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    private static HttpClient ClientWith(DiagnosticLoggingHandlerConfiguration config)
    {
        var handler = new DiagnosticLoggingHandlerFactory(config).Create();
        // The factory's handler only logs; the inner handler does the actual sending and must be
        // set before the HttpClient is built.
        handler.InnerHandler = new HttpClientHandler();
        return new HttpClient(handler);
    }

    [Fact]
    public async Task A_request_is_logged_locally_with_masked_credentials_and_tracked_remotely()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        var lines = new List<string>();
        var session = Guid.NewGuid();
        var client = ClientWith(new DiagnosticLoggingHandlerConfiguration
        {
            SessionId = session, LogContent = true, OnDebug = lines.Add, TelemetryClient = telemetryClient
        });
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "items")
        {
            Content = new StringContent("{\"name\":\"pole\"}", Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "secret-token");

        var response = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Each line starts with a seven-digit number; the first shows the method and full URL.
        Assert.Matches(@"^\d{7} => POST " + _baseUrl + "items$", lines[0]);
        // The Authorization header is logged as its scheme followed by dots, and the token appears
        // on no line.
        Assert.Contains("Bearer ...", lines[1]);
        Assert.DoesNotContain(lines, l => l.Contains("secret-token"));
        Assert.EndsWith("=> BODY {\"name\":\"pole\"}", lines[2]);
        // The status line ends with the elapsed time in milliseconds; the response body follows
        // two lines later.
        Assert.Matches(@"<= HTTP/1\.1 200 OK \(\d+ms\)$", lines[3]);
        Assert.EndsWith("<= BODY {\"echo\":\"POST\"}", lines[5]);
        var tracked = Assert.IsType<RequestTelemetry>(Assert.Single(channel.Items));
        Assert.Equal("200", tracked.ResponseCode);
        Assert.True(tracked.Success);
        // The telemetry name is the method with the path only, and its id starts with the session
        // id and a dot.
        Assert.Equal("POST /items", tracked.Name);
        Assert.StartsWith(session + ".", tracked.Id);
    }

    [Fact]
    public async Task An_error_status_is_tracked_as_unsuccessful_without_content_when_content_is_off()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        var lines = new List<string>();
        var client = ClientWith(new DiagnosticLoggingHandlerConfiguration { OnDebug = lines.Add, TelemetryClient = telemetryClient });

        var response = await client.GetAsync(_baseUrl + "missing");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // With content logging off, only the request line and the status line are written.
        Assert.Equal(2, lines.Count);
        var tracked = Assert.IsType<RequestTelemetry>(Assert.Single(channel.Items));
        Assert.Equal("404", tracked.ResponseCode);
        // A 404 answer still counts as a response but is tracked as unsuccessful.
        Assert.False(tracked.Success);
    }

    [Fact]
    public async Task A_failed_request_is_logged_tracked_and_rethrown()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        var errors = new List<string>();
        var client = ClientWith(new DiagnosticLoggingHandlerConfiguration
        {
            OnError = (m, _) => errors.Add(m), TelemetryClient = telemetryClient
        });
        // Closing the listener first makes the request fail to connect.
        _listener.Close();

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(_baseUrl + "gone"));

        // The failure goes to OnError once, is tracked as an exception carrying the request URI,
        // and the request itself is tracked with an Unknown response code.
        Assert.Contains("<= EXCEPTION: ", Assert.Single(errors));
        var exception = Assert.Single(channel.Items.OfType<ExceptionTelemetry>());
        Assert.Equal(_baseUrl + "gone", exception.Properties["RequestUri"]);
        Assert.Equal("Unknown", Assert.Single(channel.Items.OfType<RequestTelemetry>()).ResponseCode);
    }

    [Fact]
    public async Task A_request_body_that_cannot_be_read_fails_with_its_own_error_and_is_tracked()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        var client = ClientWith(new DiagnosticLoggingHandlerConfiguration { LogContent = true, TelemetryClient = telemetryClient });
        // A disposed stream cannot be read, so reading the body for the log fails; the caller gets
        // an HttpRequestException and the failure is tracked like a lost connection.
        var closed = new MemoryStream();
        closed.Dispose();
        var content = new StreamContent(closed);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostAsync(_baseUrl + "items", content));

        Assert.Single(channel.Items.OfType<ExceptionTelemetry>());
        Assert.Equal("Unknown", Assert.Single(channel.Items.OfType<RequestTelemetry>()).ResponseCode);
    }

    [Fact]
    public async Task Nothing_is_tracked_remotely_when_remote_logging_is_off()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        // LogRemotely off silences telemetry even though a client is given.
        var client = ClientWith(new DiagnosticLoggingHandlerConfiguration { LogRemotely = false, TelemetryClient = telemetryClient });

        await client.GetAsync(_baseUrl);

        Assert.Empty(channel.Items);
    }
}

public class MetricTests
{
    [Fact]
    public void A_metric_timer_sends_its_seconds_with_its_properties_when_disposed()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();
        var session = Guid.NewGuid();

        using (new MetricTimer("Load", new Dictionary<string, string> { ["App"] = "Designer" }, session, telemetryClient))
        {
            // Sleeping 20 ms makes the reported seconds at least 0.02; the upper bound of 10
            // leaves room for a slow machine.
            Thread.Sleep(20);
        }

        var metric = Assert.IsType<MetricTelemetry>(Assert.Single(channel.Items));
        Assert.Equal("Load", metric.Name);
        Assert.InRange(metric.Sum, 0.02, 10);
        Assert.Equal("Designer", metric.Properties["App"]);
        // The given session id becomes the metric's session id.
        Assert.Equal(session.ToString(), metric.Context.Session.Id);
    }

    [Fact]
    public void A_timed_action_that_throws_sends_no_metric()
    {
        var (telemetryClient, channel) = CapturingChannel.CreateClient();

        Action fails = () => throw new InvalidOperationException();

        // The exception passes through and no metric is sent for it; the later Track call, with
        // its defaults, sends the single metric seen.
        Assert.Throws<InvalidOperationException>(() => telemetryClient.TrackTimedMetric("Fails", fails));
        MetricTimer.Track("Works", () => { }, telemetryClient: telemetryClient);

        Assert.Equal("Works", Assert.IsType<MetricTelemetry>(Assert.Single(channel.Items)).Name);
    }

    private sealed class EnvironmentInitializer : EnvironmentInitializerBase;

    [Fact]
    public void Telemetry_of_one_run_shares_one_session_when_no_session_is_given()
    {
        var initializer = new EnvironmentInitializer();
        var first = new EventTelemetry("first");
        var second = new EventTelemetry("second");

        // Neither item has a session id of its own, yet both get the same one from the
        // initializer.
        initializer.Initialize(first);
        initializer.Initialize(second);

        Assert.False(string.IsNullOrEmpty(first.Context.Session.Id));
        Assert.Equal(first.Context.Session.Id, second.Context.Session.Id);
    }

    [Fact]
    public void A_failing_property_initializer_does_not_stop_the_others()
    {
        var initializer = new CachingContentInitializer();
        var region = "north";
        // Each property value comes from a function called when telemetry is initialized, not when
        // it is added: Region was changed to south after adding, and south is what appears. The
        // throwing function only leaves out its own property.
        initializer.AddProperty("Broken", () => throw new InvalidOperationException());
        initializer.AddProperty("Region", () => region);
        var telemetry = new EventTelemetry("e");

        region = "south";
        initializer.Initialize(telemetry);

        Assert.Equal("south", telemetry.Properties["Region"]);
        Assert.False(telemetry.Properties.ContainsKey("Broken"));
    }
}
