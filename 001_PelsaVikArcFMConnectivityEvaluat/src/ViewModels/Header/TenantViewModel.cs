/*
 * Holds the tenant id, alias and production flag for display, copied from a TenantInfoResource at
 * construction. Each property raises a change notification through Set, so bindings refresh
 * whenever a value is assigned. The instance subscribes to the event aggregator for handling on
 * the publishing thread.
 */
using Caliburn.Micro;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.Header
{
    public class TenantViewModel : PropertyChangedBase
    {
        private string _tenantId;
        private string _tenantAlias;
        private bool _isProduction;

        public TenantViewModel(
            TenantInfoResource tenantInfoResource,
            IEventAggregator eventAggregator)
        {
            eventAggregator.SubscribeOnPublishedThread(this);

            UpdateFromResource(tenantInfoResource);
        }

        public TenantInfoResource Resource { get; set; }

        public string TenantId
        {
            get => _tenantId;
            set => Set(ref _tenantId, value);
        }

        public string TenantAlias
        {
            get => _tenantAlias;
            set => Set(ref _tenantAlias, value);
        }

        public bool IsProduction
        {
            get => _isProduction;
            set => Set(ref _isProduction, value);
        }

        private void UpdateFromResource(TenantInfoResource tenantInfoResource)
        {
            // The source resource is kept next to the values copied from it.
            Resource = tenantInfoResource;

            TenantId = tenantInfoResource.TenantId;
            TenantAlias = tenantInfoResource.TenantAlias;
            IsProduction = tenantInfoResource.IsProductionTenant;
        }
    }
}
