/*
 * Reports three flags about the production and tenant environment.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public interface IProductionStatus
    {
        bool IsProduction { get; }
        bool IsPelsaVik { get; }
        bool IsProductionTenant { get; }
    }
}
