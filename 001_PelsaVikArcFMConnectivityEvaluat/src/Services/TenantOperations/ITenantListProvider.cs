/*
 * Extends ITenantInfoProvider with a list of tenants and the currently active tenant.
 */
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts.Resources;
using System.Collections.Generic;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations
{
    public interface ITenantListProvider : ITenantInfoProvider
    {
        IEnumerable<TenantInfoResource> Tenants { get; }
        TenantInfoResource ActiveTenant { get; }
    }
}
