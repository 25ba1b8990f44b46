/*
 * Describes the endpoints the Sync Service needs for a tenant and collects the extra ones
 * asynchronously. The constructor starts InitializeServiceUrls through NotifyTask, and
 * Initialization exposes that task for callers to await before reading OtherServices. The
 * initializer adds Application Insights, tenancy and Auth0 entries, then derives a Service Bus
 * HTTPS address from the fetched connection string. OtherServices is assigned only if that last
 * step succeeds. The task's string result is null on success and an error message otherwise.
 */
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using Nito.Mvvm;
using Newtonsoft.Json.Linq;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof(IApplicationRequirements))]
    public class MobileSync : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;
        public string ApplicationIconPath => "MobileSyncAppLogoPath";
        public string ApplicationNameAlias => "Sync Service";
        public NotifyTask<string> NotifyCompletion { get; }

        /// <summary>
        /// Rebuilt on each read as a single entry whose name lists the failover IPs joined by ", ",
        /// for example "ArcFM Services (ip1, ip2)", and which points at the tenant's Web.Access
        /// URL.
        /// </summary>
        public IEnumerable<ServiceDetail> ServiceDetails
        {
            get
            {
                return new[]
                {
                 new  ServiceDetail("ArcFM Services (" + string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider)) + ")", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url)
                 };
            }
        }
        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        /// <summary>
        /// Passes the "Admin" role and the "ArcFM Mobile (OIDC)" name to the base class.
        /// Initialization starts here, so user and tenant info must already be available.
        /// </summary>
        [ImportingConstructor]
        public MobileSync(IServiceClients serviceClients, IUserInfoProvider userInfoProvider) : base(userInfoProvider, new[]{"Admin"}, new []{"ArcFM Mobile (OIDC)"})
        {
            _serviceClients = serviceClients;
            NotifyCompletion = NotifyTask.Create(InitializeServiceUrls);
        }

        public IEnumerable<ServiceDetail> OtherServices { get; private set; }

        private async Task<string> InitializeServiceUrls()
        {
            try
            {
                var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
                var tenancyUrl = _serviceClients.TenancyUrl;
          
                var connection = await _serviceClients.GetServiceBusConnectionStringAsync().ConfigureAwait(false);
                foreach (var appInsights in Constants.AppInsightsUrls)
                {
                    _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(appInsights)));

                }
               
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias, tenancyUrl));
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias, ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));
                // Requires a first child of the first child of the returned value. If it is
                // absent, the method returns a failure message and OtherServices stays unset.
                if (connection?.Value?.FirstOrDefault()?.FirstOrDefault() != null)
                {
                    var connectionString = connection.Value.First.First.ToString();
               
                    var endpointEndIndex = connectionString.IndexOf(";");
                    var serverPath = connectionString.Substring(11, endpointEndIndex - 11);
                    var serviceBusUri = new Uri("https" + serverPath);
            
                    _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ServiceBus, ApplicationNameAlias, serviceBusUri));

                    OtherServices = _otherServices;
                }
                else
                {
                    return Resources.ServiceBus_RetrieveConnectionInfoFailed;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed Auth0 domain or connection string, becomes a
                // formatted failure message instead of faulting the task.
                return string.Format(Resources.ServiceBus_RetrieveConnectionInfoFailed_Format, ex.Message);
            }
            return null;
        }

        public string Instructions => Resources.MobileSync_Instructions;

        public bool RequiresServiceBus => true;
        
        public Task Initialization => NotifyCompletion.Task;
    }
}
