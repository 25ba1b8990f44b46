/*
 * Lists the endpoints the Mobile application needs: tile package storage chosen by environment,
 * tenancy, Auth0 and Application Insights. The constructor starts InitializeStorageUrl through
 * NotifyTask and exposes its task as Initialization. The method appends to _otherServices, which
 * OtherServices returns directly. Readers therefore see the list as it stands and should wait on
 * Initialization for the full set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common.Extensions;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof(IApplicationRequirements))]
    public class Mobile : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;

        [ImportingConstructor]
        public Mobile(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Admin" }, new[] { "ArcFM Mobile (OIDC)" })
        {
            _serviceClients = serviceClients;

            // There is no await inside, so the body runs to completion during construction. An
            // exception is captured in the task instead of escaping the constructor.
            NotifyCompletion = NotifyTask.Create(InitializeStorageUrl);
        }

        /// <summary>
        /// These are the same success.txt addresses Editor uses for its tile storage check.
        /// </summary>
        private static readonly Uri ProdTilePackageStorageUri = new Uri("https://tiles-prod.example/tilepackages/success.txt");
        private static readonly Uri DevTilePackageStorageUri = new Uri("https://tiles-dev.example/tilepackages/success.txt");
        
        private async Task InitializeStorageUrl()
        {
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
            var tenantUri = _serviceClients.TenancyUrl;

            Uri tilePackageStorageUri;
            // Production uses the tiles-prod host; anything else uses the tiles-dev host.
            if (_serviceClients.IsProduction)
            {
                tilePackageStorageUri = ProdTilePackageStorageUri;
            }
            else
            {
                tilePackageStorageUri = DevTilePackageStorageUri;
            }

                // Tile storage comes first, then tenancy, Auth0, and one entry per Application
                // Insights URL.
                _otherServices.Add(new ServiceDetail(Resources.TilePackageStorage_Url, ApplicationNameAlias, tilePackageStorageUri));
            _otherServices.Add(
                    new ServiceDetail(
                        Resources.ServiceDisplayName_Tenancy, 
                        ApplicationNameAlias, 
                        tenantUri));
            _otherServices.Add(
                    new ServiceDetail(
                        Resources.ServiceDisplayName_Auth0, 
                        ApplicationNameAlias, 
                        ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));

            // An empty AppInsightsUrls adds nothing here. A string that is not an absolute URI
            // makes new Uri throw, which ends initialization and keeps the earlier entries.
            foreach (var url in Constants.AppInsightsUrls)
            {
                _otherServices.Add(
                        new ServiceDetail(
                            Resources.ServiceDisplayName_ApplicationInsights, 
                            ApplicationNameAlias, 
                            new Uri(url)));
            }
        }

        public string ApplicationIconPath => nameof(Resources.MobileAppLogoPath);

        public string ApplicationNameAlias => "Mobile";

        /// <summary>
        /// Built fresh on each read from the current tenant. The failover IPs, joined with ", ",
        /// appear in the display name.
        /// </summary>
        public IEnumerable<ServiceDetail> ServiceDetails => new List<ServiceDetail>
                {
                    new ServiceDetail(
                        $"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})",
                        ApplicationNameAlias,
                        UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
                };

        /// <summary>
        /// Returns the list without copying. It is never null, because the field is created with
        /// the object, but it may be partly filled.
        /// </summary>
        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        public string Instructions => Resources.Mobile_Instructions;

        public bool RequiresServiceBus => false;

        public NotifyTask NotifyCompletion { get; }

        public Task Initialization => NotifyCompletion.Task;
    }
}
