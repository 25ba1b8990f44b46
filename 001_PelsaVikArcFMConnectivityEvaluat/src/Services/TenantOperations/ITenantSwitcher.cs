/*
 * Switches the active tenant by id, returning success as a bool, and exposes an Initialized task.
 */
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations
{
    public interface ITenantSwitcher
    {
        Task<bool> SelectTenant(string tenantId);
        Task Initialized { get; }
    }
}
