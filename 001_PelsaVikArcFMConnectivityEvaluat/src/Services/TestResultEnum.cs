/*
 * Outcome of a connectivity test; NotTested is the default value, zero.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public enum TestResultEnum
    {
        NotTested,
        Failed,
        Succeeded,
        Cancelled
    }
}
