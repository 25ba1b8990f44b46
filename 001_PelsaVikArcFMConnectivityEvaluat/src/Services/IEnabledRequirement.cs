/*
 * Decides, given a tenant's info, whether an implementing requirement applies to it.
 */
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public interface IEnabledRequirement : IAuth0Apps
    {
        bool IsEnabled(TenantInfoResource tenant);
    }
}
