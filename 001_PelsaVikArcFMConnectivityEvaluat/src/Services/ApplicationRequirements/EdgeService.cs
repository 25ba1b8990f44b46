/*
 * Gathers the endpoints the Edge Service application needs, and unlike the other classes here it
 * also includes the service bus. InitializeServiceUrls runs from the constructor through
 * NotifyTask<string>. Every entry before the service bus call is added synchronously. The service
 * bus entry, if any, is appended after the awaited call, and ConfigureAwait(false) means that can
 * happen on another thread. The task's string result is either the raw connection string or a
 * failure message. Visibility uses the same role and app as Designer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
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
    public class EdgeService : BaseVisibilityManager, IApplicationRequirements
    {
        private readonly IServiceClients _serviceClients;
        private ICollection<ServiceDetail> _serviceDetails;
        public string ApplicationIconPath => "EdgeServiceAppLogoPath";
        public string ApplicationNameAlias => "Edge Service";

        public IEnumerable<ServiceDetail> ServiceDetails => _serviceDetails;
        /// <summary>
        /// Typed this way so callers can read the connection string or the failure text from Result
        /// once the task finishes.
        /// </summary>
        public NotifyTask<string> NotifyCompletion { get; }

        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        [ImportingConstructor]
        public EdgeService(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Designer.Admin" }, new[] { "Designer (OIDC)" })
        {
            this._serviceClients = serviceClients;
            NotifyCompletion = NotifyTask.Create(InitializeServiceUrls);
        }

        private async Task<string> InitializeServiceUrls()
        {
            _serviceDetails = new List<ServiceDetail>
            {
                new ServiceDetail($"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})", ApplicationNameAlias, UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url)
            };

            // Added only when the tenant has a designer storage resource that has a Url.
            var designerStorage = UserInfoProvider.User.TenantInfo.ServiceResource(ServiceNames.DesignerStorage);
            if (designerStorage?.Url != null)
                this._serviceDetails.Add(new ServiceDetail(ServiceNames.DesignerStorage, ApplicationNameAlias, designerStorage.Url));

            var authDomain = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
            var tenancyUrl = _serviceClients.TenancyUrl;

            foreach (var uri in Constants.AppInsightsUrls)
            {
                _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ApplicationInsights, ApplicationNameAlias, new Uri(uri)));
            }

            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Auth0, ApplicationNameAlias, ServiceNames.GetAuth0Urls(UserInfoProvider.User.TenantInfo, this)));
            _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_Tenancy, ApplicationNameAlias, tenancyUrl));

            // Any exception from here on, including one from parsing the connection string,
            // becomes the formatted failure message instead of faulting the task.
            try
            {
                var connection = await _serviceClients.GetServiceBusConnectionStringAsync().ConfigureAwait(false);
                string connectionInfo;
                // Both levels of nesting are checked for null before First.First below reads the
                // same value.
                if (connection?.Value?.FirstOrDefault()?.FirstOrDefault() != null)
                {
                    var connectionString = connection.Value.First.First.ToString();
                    // The text from index 11 up to the first ';' is appended to "https", so that
                    // slice must begin with "://" for the Uri constructor to accept it. With no
                    // ';', IndexOf returns -1 and Substring throws into the catch below.
                    var endpointEndIndex = connectionString.IndexOf(";");
                    var serverPath = connectionString.Substring(11, endpointEndIndex - 11);
                    var serviceBusUri = new Uri($"https{serverPath}");
                    _otherServices.Add(new ServiceDetail(Resources.ServiceDisplayName_ServiceBus, ApplicationNameAlias, serviceBusUri));
                    connectionInfo = connectionString;
                }
                else
                {
                    // No service bus entry is added to OtherServices when no connection value is
                    // found.
                    connectionInfo = Resources.ServiceBus_RetrieveConnectionInfoFailed;
                }
                return connectionInfo;
            }
            catch (Exception e)
            {
                return string.Format(Resources.ServiceBus_RetrieveConnectionInfoFailed_Format, e.Message);
            }
        }

        public IEnumerable<ServiceDetail> OtherServices => _otherServices;

        public bool RequiresServiceBus => true;

        public string Instructions => Resources.EdgeService_Instructions;

        public Task Initialization => NotifyCompletion.Task;
    }
}
