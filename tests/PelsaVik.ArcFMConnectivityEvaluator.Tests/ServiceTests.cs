/*
 * Runs ServiceStatusViewModel against a LocalServer and checks the result, the status, the message
 * and the completion callback. The cases are a success, an error status, several addresses, an
 * unreachable port and a cancelled run. ReportTests builds the web-service report from finished
 * tests and the all-services report from service lists, reads their MigraDoc tables and
 * paragraphs, and renders each to a PDF in a temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Tests;
using PelsaVik.Metrics.Application;
using Xunit;

namespace PelsaVik.ArcFMConnectivityEvaluator.Tests;

public sealed class ServiceStatusTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards. Each test therefore
    /// gets its own server and an empty list of completed tests.
    /// </summary>
    private readonly LocalServer _server = new();
    private readonly List<ICloudServiceTest> _completed = [];

    /// <summary>
    /// Remote logging is off. ReportTests uses this factory too.
    /// </summary>
    internal static DiagnosticLoggingHandlerFactory Logging => new(new DiagnosticLoggingHandlerConfiguration { LogRemotely = false });

    /// <summary>
    /// The completion callback adds the finished test to _completed, so a test can check that the
    /// callback ran exactly once.
    /// </summary>
    private ServiceStatusViewModel Test(params Uri[] urls) => new(new ServiceDetail("Access", "Editor", urls), _completed.Add, Logging);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task A_reachable_service_succeeds_and_reports_its_completion()
    {
        var test = Test(_server.Url("status/200"));

        await test.RunTest(CancellationToken.None);

        Assert.True(test.TestSucceeded);
        Assert.Equal(TestResultEnum.Succeeded, test.TestResultStatus);
        Assert.Equal(TestStatusEnum.Complete, test.TestStatus);
        Assert.Contains("200", test.Message);
        Assert.Same(test, Assert.Single(_completed));
    }

    [Fact]
    public async Task An_error_status_fails_with_the_status()
    {
        var test = Test(_server.Url("status/503"));

        await test.RunTest(CancellationToken.None);

        Assert.Equal(TestResultEnum.Failed, test.TestResultStatus);
        Assert.True(test.TestFailed);
        Assert.Contains("503", test.Message);
    }

    [Fact]
    public async Task A_service_fails_when_one_of_its_addresses_fails()
    {
        // The test fails as a whole when one address fails. Its message still names the status of
        // each address, here 200 and 502.
        var test = Test(_server.Url("status/200"), _server.Url("status/502"));

        await test.RunTest(CancellationToken.None);

        Assert.Equal(TestResultEnum.Failed, test.TestResultStatus);
        Assert.Contains("200", test.Message);
        Assert.Contains("502", test.Message);
    }

    [Fact]
    public async Task An_unreachable_address_fails_with_the_network_cause()
    {
        // The port is released before use, so nothing listens there and the connection is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        var test = Test(closed);

        await test.RunTest(CancellationToken.None);

        Assert.Equal(TestResultEnum.Failed, test.TestResultStatus);
        Assert.False(string.IsNullOrWhiteSpace(test.Message));
        Assert.Single(_completed);
    }

    [Fact]
    public async Task A_cancelled_run_is_reported_as_cancelled_without_a_message()
    {
        var test = Test(_server.Url("slow"));

        // The server holds /slow for 30 seconds. The token cancels the run after 300 milliseconds,
        // long before any answer arrives.
        await test.RunTest(new CancellationTokenSource(TimeSpan.FromMilliseconds(300)).Token);

        Assert.Equal(TestResultEnum.Cancelled, test.TestResultStatus);
        Assert.False(test.TestSucceeded);
        Assert.Equal("", test.Message);
        Assert.False(test.TestRunning);
    }
}

public class ReportTests
{
    /// <summary>
    /// Gives the text of each paragraph in a cell, in order. A cell whose paragraph holds a line
    /// break between two texts yields two strings.
    /// </summary>
    private static IEnumerable<string> Texts(Cell cell) =>
        cell.Elements.OfType<Paragraph>().SelectMany(p => p.Elements.OfType<MigraDocCore.DocumentObjectModel.Text>()).Select(t => t.Content);

    private static string RenderToPdf(Document document)
    {
        document.UseCmykColor = true;
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        // .NET provides code-page encodings only after this provider is registered. Registering it
        // again in the next test does no harm.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        renderer.RenderDocument();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.pdf");
        renderer.Save(path);
        return path;
    }

    [Fact]
    public async Task The_web_service_report_lists_the_results_and_the_gateway_IPs_and_renders_to_PDF()
    {
        using var server = new LocalServer();
        var user = new NoUserUserInfoProvider(Local.Tenant("report-tenant"), null);
        var passed = new ServiceStatusViewModel(new ServiceDetail("Access", "Editor", server.Url("status/200")), null, ServiceStatusTests.Logging);
        var failed = new ServiceStatusViewModel(new ServiceDetail("Tiles", "Editor", server.Url("status/404")), null, ServiceStatusTests.Logging);
        var gateway = new ServiceStatusViewModel(new ServiceDetail("Gateway", "Editor", server.Url("status/200")) { IP = "52.1.2.3" }, null, ServiceStatusTests.Logging);
        // The three tests run at the same time against one server. Each request is answered at
        // once, so serving them one at a time costs nothing.
        await Task.WhenAll(passed.RunTest(default), failed.RunTest(default), gateway.RunTest(default));

        var document = new WebServiceReport([passed, failed, gateway], "Editor", user).CreateDocument();

        var tables = document.Sections[0].Elements.OfType<Table>().ToList();
        Assert.Equal(2, tables.Count);
        // Row 0 of a table is its header. The first table is expected to list the failed Tiles row
        // before the passed Access row.
        Assert.Equal(new[] { "Tiles", "Access" }, new[] { 1, 2 }.Select(i => Texts(tables[0].Rows[i].Cells[1]).Single()));
        Assert.Contains(failed.Message, Texts(tables[0].Rows[1].Cells[3]));
        Assert.Equal("52.1.2.3", Texts(tables[1].Rows[1].Cells[2]).Single());
        // A PDF file begins with the %PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(RenderToPdf(document)));
    }

    [Fact]
    public void The_all_services_report_has_a_table_per_application_and_names_the_failover_IPs()
    {
        var user = new NoUserUserInfoProvider(Local.Tenant("report-tenant"), null);
        // One service belongs to Markup and two to Editor. Access has two addresses.
        ServiceDetail[] services =
        [
            new("Tenancy", "Markup", new Uri("https://tenancy.platform.example")),
            new("Access", "Editor", new[] { new Uri("https://a.example"), new Uri("https://b.example") }),
            new("Auth0", "Editor", new Uri("https://login.example"))
        ];

        var document = new AllServicesReport(user, services, ["10.0.0.1", "10.0.0.2"]).CreateDocument();

        var section = document.Sections[0];
        var tables = section.Elements.OfType<Table>().ToList();
        // Editor's table comes first: a header plus two rows makes 3. Markup's table has a header
        // plus one row, making 2.
        Assert.Equal(new[] { 3, 2 }, tables.Select(t => t.Rows.Count));
        Assert.Equal(new[] { "Access", "Auth0" }, new[] { 1, 2 }.Select(i => Texts(tables[0].Rows[i].Cells[1]).Single()));
        Assert.Equal(new[] { "https://a.example/", "https://b.example/" }, Texts(tables[0].Rows[1].Cells[2]));
        var urls = tables[0].Rows[1].Cells[2].Elements.OfType<Paragraph>().Single().Elements;
        Assert.Equal(SymbolName.LineBreak, Assert.IsType<Character>(urls[1]).SymbolName);
        var intro = section.Elements.OfType<Paragraph>().SelectMany(p => p.Elements.OfType<MigraDocCore.DocumentObjectModel.Text>()).Select(t => t.Content);
        // The introduction names the failover IPs in one string, joined by a comma and a space.
        Assert.Contains(intro, t => t.Contains("10.0.0.1, 10.0.0.2"));
        Assert.StartsWith("%PDF", File.ReadAllText(RenderToPdf(document)));
    }
}
