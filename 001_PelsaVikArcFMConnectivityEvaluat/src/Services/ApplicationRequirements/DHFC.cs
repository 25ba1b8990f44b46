/*
 * Describes what the DHFC application needs to connect to: its main ArcFM service, plus upgrade,
 * tenancy, Auth0 and Application Insights endpoints. The constructor starts InitializeStorageUrl
 * through NotifyTask. That async method never awaits, so OtherServices is already filled when the
 * constructor returns, and Initialization exposes the same task. ServiceDetails is rebuilt on each
 * read from the signed-in user's tenant. Visibility comes from the base class, using the
 * DHFC.Admin role and the DHFC (OIDC) app name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common.Extensions;
using System.Threading.Tasks;
using Nito.Mvvm;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof (IApplicationRequirements))]
    public class DHFC : BaseVisibilityManager, IApplicationRequirements 
    {
        private readonly IServiceClients _serviceClients;

        private static readonly Uri ProdUpgradeUri = new Uri("https://releases.example/geo-dhfc/master/RELEASES");
        private static readonly Uri DevUpgradeUri = new Uri("https://releases.example/geo-dhfc/develop/RELEASES");

        public string ApplicationIconPath => "CoaxLogoPath";
        public string ApplicationNameAlias => "DHFC";

        /// <summary>
        /// Evaluated on every access, so it always reflects the current user's tenant. The label
        /// joins the failover IPs with ", ", giving "ArcFM Services (a, b)" for two addresses.
        /// </summary>
        public IEnumerable<ServiceDetail> ServiceDetails =>
            new[]
            {
                new ServiceDetail($"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
            };


        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();
        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        public string  Instructions => Resources.DHFC_Instructions;
        public bool RequiresServiceBus => false;

        public NotifyTask NotifyCompletion { get; }

        public Task Initialization => NotifyCompletion.Task;

        [ImportingConstructor]
        public DHFC(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "DHFC.Admin" }, new[] { "DHFC (OIDC)" })
        {
            this._serviceClients = serviceClients;
            // Any exception thrown while building the list is held in NotifyCompletion's task
            // instead of escaping the constructor.
            NotifyCompletion = NotifyTask.Create(InitializeStorageUrl);
        }

        private async Task InitializeStorageUrl()
        {
            var tenancyUrl = _serviceClients.TenancyUrl;

            Uri upgradeUrl;
            // This one flag picks between the master and develop release feeds.
            if (_serviceClients.IsProduction)
            {
                upgradeUrl = ProdUpgradeUri;
            }
            else
            {
                upgradeUrl = DevUpgradeUri;
            }

            _otherServices.Add(new ServiceDetail(Resources.Upgrade_Url, ApplicationNameAlias, upgradeUrl));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias, tenancyUrl));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias, ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));
            // Each configured Application Insights URL gets its own entry. A malformed string
            // makes new Uri throw, which faults the initialization task.
            foreach (var uri in Constants.AppInsightsUrls)
            {
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(uri)));
            }
        }
    }
}
