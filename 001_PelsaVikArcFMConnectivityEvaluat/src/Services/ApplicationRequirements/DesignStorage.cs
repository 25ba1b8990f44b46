/*
 * Lists the endpoints the Design Storage application needs. It reuses the Designer.Admin role and
 * Designer (OIDC) app name for visibility, so IsEnabled gives the same answer as Designer and
 * EdgeService. The constructor runs InitializeServiceUrls via NotifyTask. With no await inside,
 * that method fills _serviceDetails and _otherServices synchronously, and any exception it throws
 * is held in the task behind Initialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common.Extensions;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof (IApplicationRequirements))]
    public class DesignStorage : BaseVisibilityManager, IApplicationRequirements
    {
        private readonly IServiceClients _serviceClients;
        /// <summary>
        /// Stays null until InitializeServiceUrls assigns it, so ServiceDetails should be read only
        /// after Initialization completes.
        /// </summary>
        private ICollection<ServiceDetail> _serviceDetails;

        public string ApplicationIconPath => "DesignerStorageService";
        public string ApplicationNameAlias => "Design Storage";
        public IEnumerable<ServiceDetail> ServiceDetails => _serviceDetails;
        public NotifyTask NotifyCompletion { get; }

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        [ImportingConstructor]
        public DesignStorage(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Designer.Admin" }, new[] { "Designer (OIDC)" })
        {
            this._serviceClients = serviceClients;
            NotifyCompletion = NotifyTask.Create(InitializeServiceUrls);
        }

        private async Task InitializeServiceUrls()
        {
            this._serviceDetails = new List<ServiceDetail>
            {
                new ServiceDetail($"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url)
            };

            // Each configured Application Insights URL becomes its own entry, and a malformed one
            // faults the initialization task.
            foreach (var uri in Constants.AppInsightsUrls)
            {
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(uri)));
            }

            // The collection returned here is modified: two fixed identity endpoints are appended
            // to it before it is wrapped in a single Auth0 entry, so it must be writable.
            var auth0Urls = ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this);
            auth0Urls.Add(new Uri("https://identity.example/.well-known/openid-configuration"));
            auth0Urls.Add(new Uri("https://identity.example/public/api/YOUR_AUTH0_CLIENT_ID/connections"));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias, auth0Urls));
            // Entries keep insertion order: Application Insights URLs first, then Auth0, then
            // tenancy.
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias, _serviceClients.TenancyUrl));
        }

        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        public bool RequiresServiceBus => false;

        public string  Instructions => Resources.DesignStorage_Instructions;
        public Task Initialization => NotifyCompletion.Task;
    }
}
