/*
 * Lists the endpoints the Markup Service needs, including a service bus address parsed from a
 * key-value resource. The constructor starts InitializeServiceUrls through NotifyTask<string>. Its
 * result is the connection string on success, or a resource message describing the failure, and it
 * never rethrows. The method first awaits the lookup, then fills _otherServices. It adds the
 * service bus entry and publishes the list to OtherServices only when a connection string token is
 * found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using Nito.Mvvm;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.KvStorage.Contracts.Resources;
using PelsaVik.Services.Common.Extensions;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof(IApplicationRequirements))]
    public class Markup : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        private readonly IServiceClients _serviceClients;
        
        [ImportingConstructor]
        public Markup(IServiceClients serviceClients, IUserInfoProvider userInfoProvider)
            : base(userInfoProvider, new[] { "Admin", "Editor.Admin" }, new[] { "ArcFM Mobile (OIDC)" })
        {
            _serviceClients = serviceClients;
            
            // This method awaits, so the constructor can return before initialization finishes;
            // Initialization exposes the same task.
            NotifyCompletion = NotifyTask.Create<string>(InitializeServiceUrls);
        }

        private async Task<string> InitializeServiceUrls()
        {
            var tenantAuthUri = new Uri(UserInfoProvider.User.TenantInfo.Auth0Domain);
            var tenantUri = _serviceClients.TenancyUrl;

            try
            {
                // Because of ConfigureAwait(false), the code after this line may run on a
                // thread-pool thread that fills _otherServices. A failure in the lookup jumps to
                // the catch before any entry is added.
                var kvResource = await _serviceClients.GetServiceBusConnectionStringAsync().ConfigureAwait(false);
                foreach (var url in Constants.AppInsightsUrls)
                {
                    _otherServices.Add(
                                    new ServiceDetail(
                                        Resources.ServiceDisplayName_ApplicationInsights,
                                        ApplicationNameAlias,
                                        new Uri(url)));
                }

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

                // The null-conditional chain yields null when the resource, its Value, or the
                // first nested item is missing, and null selects the failure-message branch.
                var connectionStringToken = kvResource?.Value?.FirstOrDefault()?.FirstOrDefault();
                if (connectionStringToken != null)
                {
                    var connectionString = kvResource.Value.First.First.ToString();

                    var endpointEndIndex = connectionString.IndexOf(";");
                    // Takes the text from index 11 up to the first semicolon. With the semicolon
                    // at index 40, Substring(11, 29) returns characters 11 through 39. Without a
                    // semicolon, IndexOf gives -1, the negative length makes Substring throw, and
                    // the catch turns that into a message.
                    var serverPath = connectionString.Substring(11,
                                        endpointEndIndex - 11);

                    // The extracted text is appended directly to "https", and new Uri throws if
                    // the result is not an absolute URI.
                    var serviceBusUri = new Uri("https" + serverPath);

                    _otherServices.Add(
                                    new ServiceDetail(
                                        Resources.ServiceDisplayName_ServiceBus,
                                        ApplicationNameAlias,
                                        serviceBusUri));

                    // This is the only assignment of OtherServices. On the else and catch paths it
                    // stays null, even when _otherServices already holds entries.
                    OtherServices = _otherServices;

                    return connectionString;
                }
                else
                {
                    return Resources.ServiceBus_RetrieveConnectionInfoFailed;
                }
            }
            catch (Exception exc)
            {
                // The message is returned as the task's result, so the task completes normally
                // even on failure.
                return string.Format(Resources.ServiceBus_RetrieveConnectionInfoFailed_Format, exc.Message);
            }
        }
        
        private readonly List<ServiceDetail> _otherServices = new List<ServiceDetail>();

        public string ApplicationIconPath => nameof(Resources.MarkupAppLogoPath);

        public string ApplicationNameAlias => "Markup Service";

        public NotifyTask<string> NotifyCompletion { get; }

        public IEnumerable<ServiceDetail> ServiceDetails => new List<ServiceDetail>
                {
                    new ServiceDetail(
                        $"ArcFM Services ({string.Join(", ", ServiceNames.GetFailoverIps(UserInfoProvider))})",
                        ApplicationNameAlias,
                        UserInfoProvider.User.TenantInfo.RequiredServiceResource(ServiceResourceNames.Web.Access).Url),
                };

        public IEnumerable<ServiceDetail> OtherServices { get; private set; }

        public string Instructions => Resources.Markup_Instructions;
        
        public bool RequiresServiceBus => true;

        public Task Initialization => NotifyCompletion.Task;
    }
}
