/*
 * Run state of tests; Ready is the default value, zero.
 */
namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public enum TestStatusEnum
    {
        Ready,
        Complete,
    }
}
