/*
 * Holds the names of the services this client calls and builds endpoint lists from tenant data.
 * GetAuth0Urls starts with the tenant's OIDC discovery URL and then adds one connections URL for
 * each name in apps.Apps that the tenant also lists. URLs follow the order of apps.Apps, and names
 * the tenant lacks are skipped. GetFailoverIps yields each region's IP lazily, reading User only
 * when it is enumerated.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator
{
    /// <summary>
    /// The ServiceNames class contains references to APIs that need to be called by this client application.
    /// </summary>
    public static class ServiceNames
    {
        //These are service names that change based on the selected tenant and are fetched from tenants service
        public static string[] WellKnownServices = { ArcFMServices };

        public const string ArcFMServices = "ArcFMServices";
        public const string DesignerStorage = "DesignerStorage";
        public const string Auth0 = "Auth0";
        public const string Tenancy = "Tenancy";
        public const string ApplicationInsights = "ApplicationInsights";
        
		public static ICollection<Uri> GetAuth0Urls(TenantInfoResource tenantInfoResource, IAuth0Apps apps)
        {
	        // Auth0Domain is joined with no separator, so it must end in "/". For example, "D/"
	        // gives "D/.well-known/openid-configuration".
	        var ret = new List<Uri>
	        {
		        new Uri($"{tenantInfoResource.Auth0Domain}.well-known/openid-configuration")
	        };

	        foreach (var auth0App in apps.Apps)
			{
				if (tenantInfoResource.Auth0Apps.Any(a => a.Name == auth0App))
				{
					// If the tenant lists the same app name twice, the first entry's ClientId is
					// used.
					var auth0Client = tenantInfoResource.Auth0Apps.First(a => a.Name == auth0App).ClientId;
					ret.Add(new Uri($"{tenantInfoResource.Auth0Domain}public/api/{auth0Client}/connections"));
				}
			}

            return ret;
        }

        public static IEnumerable<string> GetFailoverIps(IUserInfoProvider userInfoProvider)
        {
            foreach (var region in userInfoProvider.User.TenantInfo.Regions)
            {
               yield return region.IPAddress;
            }
        }

       
    }
}
