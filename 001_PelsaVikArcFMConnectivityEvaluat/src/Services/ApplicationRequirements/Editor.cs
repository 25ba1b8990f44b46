/*
 * Lists the network endpoints the Editor application needs so the evaluator can show and check
 * them. MEF exports the class as one IApplicationRequirements. Its constructor starts
 * InitializeServiceUrls through NotifyTask, and Initialization exposes that task. That method uses
 * IsProduction to pick production or development addresses and fills _otherServices.
 * ServiceDetails is rebuilt from the current user's tenant on every read. OtherServices returns
 * the same list object, so readers should wait on Initialization for the full set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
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
    public class Editor : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;

        [ImportingConstructor]
        public Editor(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Editor.Admin" }, new[] { "Editor (OIDC)" })
        {
            _serviceClients = serviceClients;

            // InitializeServiceUrls contains no await, so its whole body runs on the constructor's
            // thread. An exception, such as a malformed Auth0Domain, is stored in the task and
            // surfaces through NotifyCompletion and Initialization instead of failing
            // construction.
            NotifyCompletion = NotifyTask.Create(InitializeServiceUrls);
        }

        private async Task InitializeServiceUrls()
        {
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);

            var tenantUri = _serviceClients.TenancyUrl;

            #region Editor Upgrade Url

            Uri editorUpgradeUri;
            Uri tilePackageStorageUri;
            Uri userAgentUpgradeUri;

            // IsProduction picks one consistent set of three addresses: the master paths in
            // production, the develop paths otherwise.
            if (_serviceClients.IsProduction)
            {
                editorUpgradeUri = ProdUpgradeUri;
                tilePackageStorageUri = ProdTilePackageStorageUri;
                userAgentUpgradeUri = ProdUserAgentUri;
            }
            else
            {
                editorUpgradeUri = DevUpgradeUri;
                tilePackageStorageUri = DevTilePackageStorageUri;
                userAgentUpgradeUri = DevUserAgentUri;
            }

            #endregion
            
            // Entries are appended in a fixed order: upgrade feed, user agent feed, tile storage,
            // tenancy, Auth0, then one per Application Insights URL.
            _otherServices.Add(new ServiceDetail(Resources.Upgrade_Url, ApplicationNameAlias, editorUpgradeUri));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_UserAgent, ApplicationNameAlias, userAgentUpgradeUri));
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

            // Each string becomes its own entry. A string that is not an absolute URI makes new
            // Uri throw, which faults initialization and keeps the entries already added.
            foreach (var url in Constants.AppInsightsUrls)
            {
                _otherServices.Add(
                        new ServiceDetail(
                            Resources.ServiceDisplayName_ApplicationInsights, 
                            ApplicationNameAlias, 
                            new Uri(url)));
            }
        }

        private static readonly Uri ProdUpgradeUri = new Uri("https://releases.example/editor/master/RELEASES");
        private static readonly Uri DevUpgradeUri = new Uri("https://releases.example/editor/develop/RELEASES");

        private static readonly Uri ProdTilePackageStorageUri = new Uri("https://tiles-prod.example/tilepackages/success.txt");
        private static readonly Uri DevTilePackageStorageUri = new Uri("https://tiles-dev.example/tilepackages/success.txt");

        private static readonly Uri DevUserAgentUri = new Uri("https://releases.example/user-agent/develop/RELEASES");
        private static readonly Uri ProdUserAgentUri = new Uri("https://releases.example/user-agent/master/RELEASES");
        
        /// <summary>
        /// Returns the key name "EditorAppLogoPath" itself, not the resource's value.
        /// </summary>
        public string ApplicationIconPath => nameof(Resources.EditorAppLogoPath);

        public string ApplicationNameAlias => "Editor";

        public NotifyTask NotifyCompletion { get; }

        /// <summary>
        /// A new list is built on each read from the current tenant. The failover IPs are joined by
        /// ", ", so two addresses A and B give "ArcFM Services (A, B)".
        /// </summary>
        public IEnumerable<ServiceDetail> ServiceDetails => new List<ServiceDetail>
                {
                    new ServiceDetail(
                        $"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})",
                        ApplicationNameAlias,
                        UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
                };

        /// <summary>
        /// Exposes the live list without copying, so a reader sees entries as initialization adds
        /// them.
        /// </summary>
        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        public string Instructions => Resources.Editor_Instructions;
           
        public bool RequiresServiceBus => false;

        public Task Initialization => NotifyCompletion.Task;
    }
}
