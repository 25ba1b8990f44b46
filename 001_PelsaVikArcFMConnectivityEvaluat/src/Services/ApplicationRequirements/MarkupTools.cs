/*
 * Lists the endpoints Markup Tools needs: an upgrade feed chosen by environment, Auth0, tenancy
 * and Application Insights. The constructor starts InitializeStorageUrl through NotifyTask, and
 * Initialization exposes that task. The method fills _otherServices and then assigns it to
 * OtherServices as its last step. If any earlier step throws, OtherServices stays null.
 * ServiceDetails is rebuilt from the user's tenant on each read.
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
    public class MarkupTools : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;
        
        [ImportingConstructor]
        public MarkupTools(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Admin" }, new[] { "ArcFM Mobile (OIDC)" })
        {
            _serviceClients = serviceClients;

            // InitializeStorageUrl has no await, so it completes on the constructor's thread.
            // Exceptions land in the task behind Initialization instead of being thrown.
            NotifyCompletion = NotifyTask.Create(InitializeStorageUrl);
        }

        /// <summary>
        /// Both addresses point at the user-agent release feed, the same ones Editor lists as its
        /// user agent entry.
        /// </summary>
        private static readonly Uri ProdUpgradeUri = new Uri("https://releases.example/user-agent/master/RELEASES");
        private static readonly Uri DevUpgradeUri = new Uri("https://releases.example/user-agent/develop/RELEASES");
        
        private async Task InitializeStorageUrl()
        {
            #region Upgrade Url

            Uri upgradeUri;
            // Production selects the master feed; any other environment selects develop.
            if (_serviceClients.IsProduction)
            {
                upgradeUri = ProdUpgradeUri;
            }
            else
            {
                upgradeUri = DevUpgradeUri;
            }

            #endregion
            
            // new Uri throws if Auth0Domain is not an absolute URI, faulting initialization before
            // any entry is added.
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
            var tenantUri = _serviceClients.TenancyUrl;
            
            // The order differs from Editor: upgrade first, then Auth0, tenancy, and one entry per
            // Application Insights URL.
            _otherServices.Add(new ServiceDetail(Resources.Upgrade_Url, ApplicationNameAlias, upgradeUri));
            _otherServices.Add(
                    new ServiceDetail(
                        Resources.ServiceDisplayName_Auth0, 
                        ApplicationNameAlias, 
                        ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));
            _otherServices.Add(
                    new ServiceDetail(
                        Resources.ServiceDisplayName_Tenancy, 
                        ApplicationNameAlias, 
                        tenantUri));

            foreach (var url in Constants.AppInsightsUrls)
            {
                _otherServices.Add(
                        new ServiceDetail(
                            Resources.ServiceDisplayName_ApplicationInsights, 
                            ApplicationNameAlias, 
                            new Uri(url)));
            }

            // Publishes the list object itself, not a copy. If new Uri throws in the loop above,
            // this line is skipped and OtherServices stays null.
            OtherServices = _otherServices;
        }

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        public string ApplicationIconPath => nameof(Resources.MarkupAppLogoPath);

        public string ApplicationNameAlias => "Markup Tools";

        public NotifyTask NotifyCompletion { get; }

        public IEnumerable<ServiceDetail> ServiceDetails => new List<ServiceDetail>
                {
                    new ServiceDetail(
                        $"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})",
                        ApplicationNameAlias,
                        UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
                };

        public IEnumerable<ServiceDetail> OtherServices { get; private set; }
        
        public string Instructions => Resources.MarkupTools_Instructions;

        /// <summary>
        /// Requests a service bus check, though this class adds no service bus entry of its own.
        /// </summary>
        public bool RequiresServiceBus => true;

        public Task Initialization => NotifyCompletion.Task;
    }
}
