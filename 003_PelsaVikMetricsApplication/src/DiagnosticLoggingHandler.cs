/*
 * Wraps outgoing HttpClient requests with local debug logging and Application Insights request and
 * exception telemetry. The factory hands the same configuration object to each handler it creates.
 * The handler copies the flags, SessionId and TelemetryClient at construction, so later changes to
 * those don't reach existing handlers, while OnDebug and OnError are read from the configuration
 * on every call. SendAsync numbers each request from a process-wide counter, optionally reads text
 * bodies, times the send and writes paired "=>"/"<=" lines through the callbacks. It tracks a
 * RequestTelemetry on success and failure alike whenever remote logging is on.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaVik.Client.Common;

namespace PelsaVik.Metrics.Application
{
    public class DiagnosticLoggingHandlerFactory
    {
        private readonly DiagnosticLoggingHandlerConfiguration _config;

        public DiagnosticLoggingHandlerFactory(DiagnosticLoggingHandlerConfiguration config)
        {
            _config = config;
        }

        public DiagnosticLoggingHandler Create()
        {
            return new DiagnosticLoggingHandler(_config);
        }
    }
    public class DiagnosticLoggingHandler : DelegatingHandler
    {
        private readonly DiagnosticLoggingHandlerConfiguration _config;
        private readonly Guid _sessionId;
        private readonly bool _logContent;
        private readonly bool _logLocally;
        private readonly bool _logRemotely;
        private readonly TelemetryClient _client;

        /// <summary>
        /// Without a configured SessionId each handler draws its own random id, so handlers from
        /// one factory share an id only when the configuration supplies one.
        /// </summary>
        internal DiagnosticLoggingHandler(DiagnosticLoggingHandlerConfiguration config)
        {
            _config = config;
            _sessionId = config.SessionId ?? Guid.NewGuid();
            _logContent = config.LogContent;
            _logLocally = config.LogLocally;
            _logRemotely = config.LogRemotely;
            _client = config.TelemetryClient ?? new TelemetryClient();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            var requestBody = string.Empty;
            var responseBody = string.Empty;
            DisposableTimer timer = null;
            // The counter is static, so sequence numbers are unique across all handlers in the
            // process; the D7 format pads them, e.g. 42 becomes 0000042.
            var seq = NextSequenceValue();

            try
            {
                requestBody = await ReadBodyIfRequested(request.Content).ConfigureAwait(false);

                if (_logLocally)
                {
                    _config.OnDebug($"{seq:D7} => {request.Method} {request.RequestUri}");
                    if (_logContent)
                    {
                        _config.OnDebug($"{seq:D7} => HEADERS {GetHeaderJson(request)}");
                        _config.OnDebug($"{seq:D7} => BODY {requestBody}");
                    }
                }

                // The timer is assigned before the send, so if the send or the body read throws,
                // the catch still sees it and reports the time up to the failure. The elapsed time
                // includes reading the response body.
                using (timer = new DisposableTimer())
                {
                    response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    responseBody = await ReadBodyIfRequested(response.Content).ConfigureAwait(false);
                }

                if (_logLocally)
                {
                    _config.OnDebug($"{seq:D7} <= HTTP/{response.Version} {response.StatusCode:D} {response.ReasonPhrase} ({timer.Timer.ElapsedMilliseconds}ms)");
                    if (_logContent)
                    {
                        _config.OnDebug($"{seq:D7} <= HEADERS {GetHeaderJson(response)}");
                        _config.OnDebug($"{seq:D7} <= BODY {responseBody}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown before the timer exists, such as while reading the request
                // body, reports 0 ms locally and a null ElapsedMilliseconds property remotely.
                if (_logLocally)
                {
                    _config.OnError($"{seq:D7} <= EXCEPTION: {ex.Message} ({timer?.Timer.ElapsedMilliseconds ?? 0}ms)", ex);
                }

                if (_logRemotely)
                {
                    var exceptionTelemetry = new ExceptionTelemetry
                    {
                        Sequence = seq.ToString(),
                        Timestamp = DateTimeOffset.Now,
                        Exception = ex,
                        SeverityLevel = SeverityLevel.Error,
                        Properties =
                    {
                        { "Method", request.Method.ToString() },
                        { "RequestUri", request.RequestUri.ToString() },
                        { "ElapsedMilliseconds", timer?.Timer.ElapsedMilliseconds.ToString() }
                    }
                    };
                    _client.TrackException(exceptionTelemetry);
                }
                // Rethrowing keeps the original stack trace, and the finally block still records
                // the request.
                throw;
            }
            finally
            {
                LogRequest(request, requestBody, response, responseBody, timer, seq);
            }

            return response;
        }

        /// <summary>
        /// Called from the finally block for both success and failure; with no response,
        /// ResponseCode is "Unknown" and Success is false. The Id joins session and sequence, e.g.
        /// "&lt;session&gt;.42", and Name omits the query string, e.g. "GET /api/items".
        /// </summary>
        private void LogRequest(HttpRequestMessage request, string requestBody, HttpResponseMessage response, string responseBody, DisposableTimer timer, long seq)
        {
            if (!_logRemotely) return;
            // The timer is null if the failure came before sending began, so the request is
            // tracked as starting now with no duration.
            var requestTelemetry = new RequestTelemetry
            {
                StartTime = timer?.StartTime ?? DateTimeOffset.UtcNow,
                Duration = TimeSpan.FromMilliseconds(timer?.Timer.ElapsedMilliseconds ?? 0),
                HttpMethod = request.Method.Method,
                ResponseCode = response != null ? ((int)response.StatusCode).ToString() : "Unknown",
                Success = response?.IsSuccessStatusCode ?? false,
                Url = request.RequestUri,
                Id = $"{_sessionId}.{seq}",
                Sequence = seq.ToString(),
                Name = request.Method.Method + " " + request.RequestUri.AbsolutePath,
            };
            _client.TrackRequest(requestTelemetry);
        }

        /// <summary>
        /// Returns a body only when content logging is on and the media type is exactly JSON, XML
        /// or plain text. Other types such as application/problem+json, or content with no
        /// Content-Type (treated as "Unknown"), yield an empty string.
        /// </summary>
        private async Task<string> ReadBodyIfRequested(HttpContent content)
        {
            if (!_logContent || null == content) return string.Empty;

            var mediaType = content.Headers?.ContentType?.MediaType ?? "Unknown";

            //decide if we want to log this content to to the console
            if (mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase) || 
                mediaType.Equals("application/xml", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Equals("text/plain", StringComparison.OrdinalIgnoreCase))
            {
                // ReadAsStringAsync buffers the content, so the caller can still read the body
                // after it has been logged.
                return await content.ReadAsStringAsync().ConfigureAwait(false);
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Each header collection serializes as an array of {Key, Value:[...]} objects, and Merge
        /// appends the content headers, giving one flat array.
        /// </summary>
        private string GetHeaderJson(HttpResponseMessage response)
        {
            if (!_logContent) return string.Empty;

            //combine response headers and content headers into one
            var headers = JArray.FromObject(response.Headers);
            if (response.Content != null)
            {
                headers.Merge(JArray.FromObject(response.Content.Headers));
            }
            return headers.ToString(Formatting.None);
        }

        private string GetHeaderJson(HttpRequestMessage request)
        {
            if (!_logContent) return string.Empty;

            //combine request headers and content headers into one
            var headers = JArray.FromObject(request.Headers);

            //we don't really want to see Authorization headers logged.
            var authHeader = headers.SelectToken("$.[?(@.Key=='Authorization')]");
            // Each value that parses as an authentication header keeps only its scheme, e.g.
            // "Bearer abc123" becomes "Bearer ..."; values that don't parse are left as they are.
            if (authHeader != null)
            {
                foreach (var jToken in authHeader["Value"])
                {
                    if (!(jToken is JValue val)) continue;
                    if (System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(val.Value.ToString(),
                                                                                   out var headerValue))
                    {
                        val.Value = $"{headerValue.Scheme} ...";
                    }
                }
            }

            if (request.Content != null)
            {
                headers.Merge(JArray.FromObject(request.Content.Headers));
            }
            return headers.ToString(Formatting.None);
        }

        /// <summary>
        /// Shared by every handler instance. Interlocked.Increment gives concurrent requests
        /// distinct, increasing values starting at 1.
        /// </summary>
        private static long _sequence = 0;

        private static long NextSequenceValue()
        {
            return Interlocked.Increment(ref _sequence);
        }
    }

    /// <summary>
    /// Defaults: the callbacks are no-ops so the handler can call them without null checks, content
    /// logging is off, and local and remote logging are on.
    /// </summary>
    public class DiagnosticLoggingHandlerConfiguration
    {
        public Guid? SessionId { get; set; } = null;
        public Action<string, Exception> OnError { get; set; } = (m, e) => { };
        public Action<string> OnDebug { get; set; } = m => { };
        public bool LogContent { get; set; } = false;
        public bool LogLocally { get; set; } = true;
        public bool LogRemotely { get; set; } = true;
        public TelemetryClient TelemetryClient { get; set; } = null;
    }
}
