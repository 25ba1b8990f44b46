/*
 * Carries a newly selected tenant's info and whether the selection was made programmatically; both
 * values are set once in the constructor and never change.
 */
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations;

public class SelectedTenantChanged
{
    /// <summary>
    /// Treats the change as not programmatic by passing false to the two-argument constructor.
    /// </summary>
    public SelectedTenantChanged(TenantInfoResource newTenantInfo) : this(newTenantInfo, false) { }

    public SelectedTenantChanged(TenantInfoResource newTenantInfo, bool programmatic)
    {
        TenantInfo = newTenantInfo;
        Programmatic = programmatic;
    }

    public TenantInfoResource TenantInfo { get; }

    public bool Programmatic { get; }
}
