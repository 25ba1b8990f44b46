/*
 * Holds the parameters of a deep link, read by Newtonsoft.Json using the camelCase key on each
 * property. Any key without a matching property is kept in ExtraParameters.
 * DeepLinkProcessorModule uses RawArgs, AppName, ExitOnCompletion and UseDevTenancyService.
 */
using System.Collections.Generic;
using PelsaVik.Client.DeepLinking;
using Newtonsoft.Json;

namespace PelsaVik.ArcFMConnectivityEvaluator.Contracts
{
    public class DeepLinkArgs : IDeepLinkArgs
    {
        /// <summary>
        /// DeepLinkProcessorModule drops the first element and passes the rest on when it restarts
        /// the application.
        /// </summary>
        public string[] RawArgs { get; set; }
        
        public System.Uri RawUri { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }

        [JsonProperty("testTab")]
        public string TestTab { get; set; }

        [JsonProperty("serviceBusTransportType")]
        public string ServiceBusTransportType { get; set; }

        [JsonProperty("runTests")]
        public bool RunTests { get; set; }

        [JsonProperty("saveResults")]
        public bool SaveResults { get; set; }

        [JsonProperty("exitOnCompletion")]
        public bool ExitOnCompletion { get; set; }

        [JsonProperty("outputFolder")]
        public string OutputFolder { get; set; }

        [JsonProperty("apiKeyClientId")]
        public string ApiKeyClientId { get; set; }

        [JsonProperty("apiKeyClientSecret")]
        public string ApiKeyClientSecret { get; set; }

        [JsonProperty("apiKeyTenantId")]
        public string ApiKeyTenantId { get; set; }

        /// <summary>
        /// Nullable so that an absent key leaves the stored tenancy setting alone, while true or
        /// false can force a switch and a restart.
        /// </summary>
        [JsonProperty("useDevTenancyService")]
        public bool? UseDevTenancyService { get; set; }

        /// <summary>
        /// Unknown JSON keys are collected here instead of being discarded.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string,object> ExtraParameters { get; set; }
    }
}
