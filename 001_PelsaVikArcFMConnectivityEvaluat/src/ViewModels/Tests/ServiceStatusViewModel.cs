/*
 * Runs a reachability test against every address of one service and exposes the outcome as
 * bindable properties for a view. RunTest starts one GET per address in parallel through
 * SendRequest, under a shared linked cancellation source. It then folds the per-address tuples
 * into TestSucceeded, TestResultStatus and Message, marks the test Complete and reports back
 * through the completion callback. Property setters raise change notifications for derived flags
 * such as TestFailed and TestNotRunning, so the view stays consistent.
 */
using Caliburn.Micro;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Common.SDK.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Tests
{
    public class ServiceStatusViewModel : PropertyChangedBase, ICloudServiceTest
    {
        private TestStatusEnum _testStatus;
        private string _message;
        private bool _testSucceeded;
        private TestResultEnum _testResultStatus;
        private string _testResultHttpStatusCode;
        private readonly Action<ICloudServiceTest> _testRunCompleted;
        private readonly DiagnosticLoggingHandlerFactory _diagnosticLoggingHandlerFactory;
        private bool _testRunning;
        private CancellationTokenSource _cts;

        public ServiceStatusViewModel(ServiceDetail serviceDetail, Action<ICloudServiceTest> testRunCompleted, DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory)
        {
            Service = serviceDetail;
            _testRunCompleted = testRunCompleted;
            _diagnosticLoggingHandlerFactory = diagnosticLoggingHandlerFactory;
            // Starting in Ready keeps TestFailed false until a run has completed.
            TestStatus = TestStatusEnum.Ready;
        }

        public string ServiceName => Service.Name;

        public IEnumerable<Uri> ServiceUris => Service.Urls;

        public ServiceDetail Service { get; }

        public async Task RunTest(CancellationToken cancellationToken)
        {
            TestSucceeded = false;
            Message = null;
            TestResultHttpStatusCode = "";
            // Any earlier run's source is cancelled before the running check. A second call while
            // a run is in flight therefore cancels it, clears TestRunning and returns, so the
            // method acts as a start/stop toggle.
            _cts?.Cancel();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The run's time budget scales with the address count; for example, three addresses
            // allow 60 seconds in total.
            _cts.CancelAfter(TimeSpan.FromSeconds(20 * ServiceUris.Count()));

            if (TestRunning)
            {
                TestRunning = false;
                return;
            }
            TestRunning = true;

            var tasks = new List<Task<(bool testSucceeded, HttpStatusCode httpStatusCode, TestResultEnum testResult, string message)>>();
            foreach (var uri in ServiceUris)
            {
                var request = new HttpRequestMessage { RequestUri = uri, Method = HttpMethod.Get };

                // This telemetry ingestion host is probed with a POST to its track path rather
                // than a GET on the bare address.
                if (uri.ToString().IndexOf("https://dc.services.visualstudio.com", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    request = new HttpRequestMessage { RequestUri = new Uri($"{uri}/v2/track"), Method = HttpMethod.Post };
                }

                tasks.Add(SendRequest(request, _cts.Token, _diagnosticLoggingHandlerFactory));
            }

            try
            {
                // SendRequest turns its own failures into result tuples, so this catch only sees
                // exceptions that escape it. Such an exception fails the whole service with that
                // single message.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                TestSucceeded = false;
                TestResultStatus = TestResultEnum.Failed;
                Message = ex.Message;
                TestStatus = TestStatusEnum.Complete;
                TestRunning = false;
                _testRunCompleted?.Invoke(this);
                return;
            }

            var results = tasks.Select(s => s.Result).ToList();
            TestSucceeded = results.All(r => r.testSucceeded);
            // A cancelled run stays Cancelled; otherwise the service fails when any of its addresses
            // fails and succeeds when all succeed (NotTested when it has none).
            TestResultStatus = new[] { TestResultEnum.Cancelled, TestResultEnum.Failed, TestResultEnum.Succeeded }
                .FirstOrDefault(r => results.Any(f => f.testResult == r));

            // The message has one line per address, in address order; cancelled addresses
            // contribute empty lines.
            Message = string.Join("\r\n", results.Select(s => s.message));

            TestStatus = TestStatusEnum.Complete;
            TestRunning = false;

            // The callback runs on both the normal path and the exception path, after the status
            // fields are final.
            _testRunCompleted?.Invoke(this);
        }

        /// <summary>
        /// Each request gets its own client and handler, wrapped in a diagnostic logging handler.
        /// The result tuple always describes exactly one address.
        /// </summary>
        private async Task<(bool testSucceeded, HttpStatusCode httpStatusCode, TestResultEnum testResult, string message)> SendRequest(HttpRequestMessage request, CancellationToken cancellationToken, DiagnosticLoggingHandlerFactory diagnosticLoggingHandlerFactory)
        {
            HttpResponseMessage response = null;
            var httpClientHandler = new HttpClientHandler();
            // With redirects disabled, a 3xx answer is reported as a failure; for example, 301
            // becomes "301 Moved Permanently" in the failed format.
            httpClientHandler.AllowAutoRedirect = false;
            using var client = new HttpClient(httpClientHandler.DecorateWith(diagnosticLoggingHandlerFactory.Create()));

            client.BaseAddress = request.RequestUri;

            try
            {
                response = await client.SendAsync(request, cancellationToken);
                var httpStatusMessage = $"{(int)response.StatusCode} {response.ReasonPhrase}";

                if (response.IsSuccessStatusCode)
                {
                    return (true, response.StatusCode, TestResultEnum.Succeeded, string.Format(Resources.WebService_Success_Format, httpStatusMessage));
                }
                else
                {
                    return (false, response.StatusCode, TestResultEnum.Failed, string.Format(Resources.WebService_Failed_Format, httpStatusMessage));
                }
            }
            catch (TaskCanceledException)
            {
                // The token is the run's linked token, so both caller cancellation and the per-run
                // time budget end up here as Cancelled with an empty message. Any other
                // cancellation, such as the client's own timeout, counts as a timeout failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, default, TestResultEnum.Cancelled, "");
                }
                else
                {
                    return (false, default, TestResultEnum.Failed, string.Format(Resources.Exception_TimeOut, request.RequestUri));
                }
            }
            catch (Exception ex)
            {
                // Status 599 is used when no response was received. The inner exception's message
                // is preferred because it usually carries the network cause.
                return (false, response?.StatusCode ?? (HttpStatusCode)599, TestResultEnum.Failed, ex.InnerException?.Message ?? ex.Message);
            }
        }

        public bool TestSucceeded
        {
            get => _testSucceeded;
            set
            {
                Set(ref _testSucceeded, value);
                // TestFailed depends on this value, so the view is told to re-read it.
                NotifyOfPropertyChange(() => TestFailed);
            }
        }

        public bool TestRunning
        {
            get => _testRunning;
            set
            {
                Set(ref _testRunning, value);
                NotifyOfPropertyChange(() => TestNotRunning);
            }
        }

        public bool TestNotRunning => !TestRunning;

        /// <summary>
        /// This is true only after a completed run, never while the status is Ready.
        /// </summary>
        public bool TestFailed => (TestStatus == TestStatusEnum.Complete && !TestSucceeded);

        public string TestResultHttpStatusCode
        {
            get => _testResultHttpStatusCode;
            set => Set(ref _testResultHttpStatusCode, value);
        }

        public TestResultEnum TestResultStatus
        {
            get => _testResultStatus;
            set => Set(ref _testResultStatus, value);
        }

        public TestStatusEnum TestStatus
        {
            get => _testStatus;
            set
            {
                // Status changes can flip TestFailed, so every dependent flag is re-announced
                // here.
                Set(ref _testStatus, value);
                NotifyOfPropertyChange(() => TestRunning);
                NotifyOfPropertyChange(() => TestNotRunning);
                NotifyOfPropertyChange(() => TestFailed);
            }
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }
    }
}
