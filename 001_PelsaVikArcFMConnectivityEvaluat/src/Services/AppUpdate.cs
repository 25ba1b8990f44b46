/*
 * Registers the shared update service, giving its base an update address and a factory that
 * creates diagnostic logging handlers on demand.
 */
using System;
using System.ComponentModel.Composition;
using System.Configuration;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Desktop.Update;
using Serilog;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common;
using PelsaVik.Metrics.Application;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.SDK.Extensions;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    [Export(typeof(IAppUpdate)), PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class AppUpdate : AppUpdateBase
    {
        [ImportingConstructor]
        public AppUpdate(IAuthenticationSettingsStorage storage, DiagnosticLoggingHandlerFactory factory, INotificationService notifications)
            : base(updateUrl: UpdateUrl(storage), diagnosticLoggingHandler: () => factory.Create(), notifications)
        {
        // Calls UpdateUrl again, so every lookup runs a second time.
        Log.Logger.Information("Update Url:" + UpdateUrl(storage));
        }

        /// <summary>
        /// Picks the address in order: the UpgradeUrl app setting, then the AceUpgradeUrl
        /// environment variable, then the tenant's Apps service URL plus a product path. The path
        /// ends in master when the stored tenancy URI is the production one and in develop
        /// otherwise. If reading the tenant info or its Apps resource throws, a fixed host is built
        /// instead, with a -dev suffix outside production.
        /// </summary>
        private static string UpdateUrl(IAuthenticationSettingsStorage storage)
        {
            if (!String.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["UpgradeUrl"]))
            {
                return ConfigurationManager.AppSettings["UpgradeUrl"];
            }

            var url = Environment.GetEnvironmentVariable("AceUpgradeUrl");
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }

            bool isProductionTenancy = ThreadingExtensions.Invoke(() => storage.GetTenancyServiceUri()) == "https://tenancy.platform.example";

            try
            {
                var tenantInfo = ThreadingExtensions.Invoke(() => storage.GetTenantInfoAsync());
                return tenantInfo.RequiredServiceResource("Apps").Url + @$"geo-connectivity-evaluator/{(isProductionTenancy ? "master" : "develop")}/";
            }
            catch
            {
                return $"https://apps-westus-01{(isProductionTenancy ? "" : "-dev")}" +
                       $".platform.example/apps/geo-connectivity-evaluator/{(isProductionTenancy ? "master" : "develop")}/";
            }
        }
    }
}
