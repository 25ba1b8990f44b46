/*
 * Describes an application entry exported through MEF as IApplicationRequirements; the base
 * visibility manager gets the user info provider and two fixed name lists, while this class
 * supplies display text, requires the service bus and has nothing to initialize.
 */
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    [Export(typeof(IApplicationRequirements))]
    public class AllServices : BaseVisibilityManager, IApplicationRequirements, IEnabledRequirement, IAuth0Apps
    {
        /// <summary>
        /// MEF calls this constructor and supplies the user info provider when it builds the
        /// export.
        /// </summary>
        [ImportingConstructor]
        public AllServices(IUserInfoProvider userInfoProvider) : base(userInfoProvider, new[] { "DHFC.Admin", "Admin", "Designer.Admin", "Editor.Admin", "Any" }, new[] { "DHFC (OIDC)", "Editor (OIDC)", "Designer (OIDC)", "ArcFM Mobile (OIDC)" })
        {

        }
        public string ApplicationIconPath => "SE_AllServicesAppLogoPath";

        public string ApplicationNameAlias => Resources.ServiceDisplayName_AllServices;

        public bool RequiresServiceBus => true;
        public string Instructions => Resources.AllServices_Instructions;

        /// <summary>
        /// Already completed, so awaiting it returns at once.
        /// </summary>
        public Task Initialization => Task.CompletedTask;

        /// <summary>
        /// Both lists start empty rather than null, so they can be enumerated before anything
        /// assigns them.
        /// </summary>
        public IEnumerable<ServiceDetail> ServiceDetails { get; set; } = Enumerable.Empty<ServiceDetail>();
        public IEnumerable<ServiceDetail> OtherServices { get; set; } = Enumerable.Empty<ServiceDetail>();
    }
}
