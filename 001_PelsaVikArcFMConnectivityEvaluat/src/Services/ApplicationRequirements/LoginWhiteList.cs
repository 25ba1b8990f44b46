/*
 * Lists the login endpoints shared by the applications named in the base call, shown under the
 * alias Login Info. The constructor starts InitializeServices through NotifyTask. That method
 * builds a local list of the tenancy and Auth0 entries and assigns it to OtherServices only at its
 * end. As a result, OtherServices is null until Initialization completes. ServiceDetails is
 * rebuilt from the user's tenant on each read.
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
    public class LoginWhiteList : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;

        [ImportingConstructor]
        public LoginWhiteList(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Any" }, new[] { "DHFC (OIDC)", "Editor (OIDC)", "Designer (OIDC)", "ArcFM Mobile (OIDC)", "Solution Center (OIDC)" })
        {
            _serviceClients = serviceClients;

            // InitializeServices never awaits, so it finishes on the constructor's thread. Any
            // exception is kept in NotifyCompletion's task rather than thrown.
            NotifyCompletion = NotifyTask.Create(InitializeServices);
        }

        /// <summary>
        /// Returns the Solution Center logo's key name, not its resource value.
        /// </summary>
        public string ApplicationIconPath => nameof(Resources.SolutionCenterAppLogoPath);

        public string ApplicationNameAlias => "Login Info";

        public NotifyTask NotifyCompletion { get; }

        public IEnumerable<ServiceDetail> ServiceDetails => new List<ServiceDetail>
                {
                    new ServiceDetail(
                        $"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})",
                        ApplicationNameAlias,
                        UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
                };

        public string Instructions => Resources.Login_Instructions;

        public IEnumerable<ServiceDetail> OtherServices { get; private set; }

        public bool RequiresServiceBus => false;

        public Task Initialization => NotifyCompletion.Task;

        private async Task InitializeServices()
        {
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);

            var tenantUri = _serviceClients.TenancyUrl;

            // Filling a separate list and assigning it once means OtherServices moves straight
            // from null to the complete two-entry list, never a partial one.
            var otherServices = new List<ServiceDetail>();
            otherServices.Add(
                new ServiceDetail(
                    Resources.ServiceDisplayName_Tenancy,
                    ApplicationNameAlias,
                    tenantUri));
            otherServices.Add(
                new ServiceDetail(
                    Resources.ServiceDisplayName_Auth0,
                    ApplicationNameAlias,
                    ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));

            OtherServices = otherServices;
        }
    }
}
