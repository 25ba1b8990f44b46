/*
 * Builds the Designer application's connectivity list. It holds the ArcFM web service and, when
 * the tenant has one, designer storage. It also holds environment-specific upgrade and tile
 * package endpoints, plus tenancy, Auth0 and Application Insights. The constructor hands
 * InitializeServiceUrls to NotifyTask, and because that method has no await, both collections are
 * complete when the constructor returns. Failures are captured in the task exposed as
 * Initialization. Visibility uses the Designer.Admin role and the Designer (OIDC) app through the
 * base class.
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
    public class Designer : BaseVisibilityManager, IApplicationRequirements 
    {
        private readonly IServiceClients _serviceClients;
        /// <summary>
        /// Null until InitializeServiceUrls runs, then holds one or two entries depending on
        /// whether designer storage exists.
        /// </summary>
        private ICollection<ServiceDetail> _serviceDetails;

        /// <summary>
        /// These addresses are fixed; the IsProduction check in InitializeServiceUrls picks either
        /// the master feed with its matching tile package file or the develop pair.
        /// </summary>
        private static readonly Uri ProdUpgradeUri = new Uri("https://releases.example/geo-smart-network-design/master/RELEASES");
        private static readonly Uri DevUpgradeUri = new Uri("https://releases.example/geo-smart-network-design/develop/RELEASES");
        private static readonly Uri ProdTilePackageStorageUri = new Uri("https://tiles-prod.example/tilepackages/success.txt");
        private static readonly Uri DevTilePackageStorageUri = new Uri("https://tiles-dev.example/tilepackages/success.txt");

        public string ApplicationIconPath => "DesignerAppLogoPath";
        public string ApplicationNameAlias => "Designer";
        public NotifyTask NotifyCompletion { get; }

        public IEnumerable<ServiceDetail> ServiceDetails => _serviceDetails;

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();
        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        [ImportingConstructor]
        public Designer(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Designer.Admin" }, new[] { "Designer (OIDC)" })
        {
            _serviceClients = serviceClients;
            NotifyCompletion = NotifyTask.Create(InitializeServiceUrls);
        }

        private async Task InitializeServiceUrls()
        {
            this._serviceDetails = new List<ServiceDetail>
            {
                new ServiceDetail($"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url)
            };

            // The null-conditional check covers both a missing resource and one without a Url. In
            // either case ServiceDetails keeps only the ArcFM entry.
            var designerStorage = UserInfoProvider.User.TenantInfo.ServiceResource(ServiceNames.DesignerStorage);
            if (designerStorage?.Url != null)
                this._serviceDetails.Add(new ServiceDetail(ServiceNames.DesignerStorage, ApplicationNameAlias, designerStorage.Url));

            var tenancyUrl = _serviceClients.TenancyUrl;

            Uri filesStorageUrl;
            Uri upgradeUrl;
            // The tile package URL and the upgrade feed switch together on this one flag, so the
            // list never pairs a production feed with development storage.
            if (_serviceClients.IsProduction)
            {
                filesStorageUrl = ProdTilePackageStorageUri;
                upgradeUrl = ProdUpgradeUri;
            }
            else
            {
                filesStorageUrl = DevTilePackageStorageUri;
                upgradeUrl = DevUpgradeUri;
            }

            // Display order follows insertion: upgrade, tile package, tenancy, Auth0, then one
            // Application Insights entry per configured URL.
            _otherServices.Add(new ServiceDetail(Resources.Upgrade_Url, ApplicationNameAlias, upgradeUrl));
            _otherServices.Add(new ServiceDetail(Resources.TilePackageStorage_Url, ApplicationNameAlias, filesStorageUrl));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias, tenancyUrl));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias, ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));
            // new Uri throws on a malformed string, and that faults the initialization task rather
            // than the constructor.
            foreach (var uri in Constants.AppInsightsUrls)
            {
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(uri)));
            }
        }

        public string Instructions => Resources.Designer_Instructions;

        public bool RequiresServiceBus => false;
        public Task Initialization => NotifyCompletion.Task;
    }
}
