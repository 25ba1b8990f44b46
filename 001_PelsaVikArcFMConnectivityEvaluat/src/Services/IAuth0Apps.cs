/*
 * Exposes an array of app names that the requirement interfaces inherit.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public interface IAuth0Apps
    {
        string[] Apps { get; }
    }
}
