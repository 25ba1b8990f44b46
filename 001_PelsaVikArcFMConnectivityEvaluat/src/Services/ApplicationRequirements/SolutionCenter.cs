/*
 * Describes the endpoints Solution Center needs and builds its extra service list at construction.
 * The constructor starts InitializeServices through NotifyTask, and Initialization exposes that
 * task. OtherServices stays null until the task completes. InitializeServices picks production or
 * development addresses for tile-package storage and Functions from IServiceClients.IsProduction,
 * then adds tenancy, Auth0 and Application Insights entries. An exception faults the task rather
 * than producing a message, leaving OtherServices unset.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.Security;
using System;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof(IApplicationRequirements))]
    public class SolutionCenter : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        /// <summary>
        /// These addresses are fixed for each environment, and InitializeServices chooses between
        /// them.
        /// </summary>
        private static readonly Uri ProdTilePackageStorageUri = new Uri("https://tilestorage-prod.example/tilepackages/success.txt");
        private static readonly Uri DevTilePackageStorageUri = new Uri("https://tilestorage-dev.example/tilepackages/success.txt");

        private static readonly Uri ProdAzureFunctionsUri = new Uri("https://functions-prod.example");
        private static readonly Uri DevAzureFunctionsUri = new Uri("https://functions-dev.example");

        private readonly IServiceClients _serviceClients;

        public string ApplicationIconPath => "SolutionCenterAppLogoPath";
        public string ApplicationNameAlias => "Solution Center";

        public IEnumerable<ServiceDetail> ServiceDetails
        {
            get
            {
                // Rebuilt on each read as a single entry naming the failover IPs joined by ", ",
                // for example "ArcFM Services (ip1, ip2)", and pointing at the tenant's Web.Access
                // URL.
                return new[] { new ServiceDetail("ArcFM Services (" + string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider)) + ")", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url) };

            }
        }


        public string Instructions => Resources.SolutionCenter_Instructions;

        public IEnumerable<ServiceDetail> OtherServices { get; private set; }

        public bool RequiresServiceBus => false;
        /// <summary>
        /// Four admin roles and the "Solution Center (OIDC)" name go to the base class.
        /// Initialization starts here, so user and tenant info must already be available.
        /// </summary>
        [ImportingConstructor]
        public SolutionCenter(IServiceClients serviceClients, IUserInfoProvider userInfoProvider) : base(userInfoProvider, new[] { "Admin", "Designer.Admin", "Editor.Admin", "DHFC.Admin" }, new[]{"Solution Center (OIDC)"})
        {
            _serviceClients = serviceClients;
            NotifyCompletion = NotifyTask.Create(InitializeServices);
        }

        public NotifyTask NotifyCompletion { get; }

        public Task Initialization => NotifyCompletion.Task;

        private async Task InitializeServices()
        {
            // Constructing this Uri throws when Auth0Domain is not a valid absolute URI, which
            // faults the task before any entry is built.
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
            var services = new List<ServiceDetail>();

            Uri tilePackageStorageUri;
            Uri azureFunctionsUri;
            // Both addresses follow the same flag, so storage and Functions never mix
            // environments.
            if (_serviceClients.IsProduction)
            {
                tilePackageStorageUri = ProdTilePackageStorageUri;
                azureFunctionsUri = ProdAzureFunctionsUri;
            }
            else
            {
                tilePackageStorageUri = DevTilePackageStorageUri;
                azureFunctionsUri = DevAzureFunctionsUri;
            }

            services.Add(new ServiceDetail(Resources.TilePackageStorage_Url, ApplicationNameAlias, tilePackageStorageUri));
            services.Add(new ServiceDetail(Resources.AzureFunctions_Url, ApplicationNameAlias, azureFunctionsUri));
            services.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias,
                _serviceClients.TenancyUrl));
            services.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias,
                ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));

            foreach (var appInsights in Constants.AppInsightsUrls)
            {
                services.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(appInsights)));
            }

            // Assigned only after every entry is added, so readers see either no list or the
            // complete one.
            OtherServices = services;
        }
    }
}
