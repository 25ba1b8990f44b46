/*
 * Describes what one selectable application needs for evaluation: icon, alias, required and other
 * services, a Service Bus flag, instructions and an Initialization task. It also carries the base
 * interfaces' enabled check and app list.
 */
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public interface IApplicationRequirements : IEnabledRequirement, IAuth0Apps
    {
        string ApplicationIconPath { get; }
        string ApplicationNameAlias { get; }
        IEnumerable<ServiceDetail> ServiceDetails { get; }
        IEnumerable<ServiceDetail> OtherServices { get; }
        bool RequiresServiceBus { get; }
        string Instructions { get; }
        Task Initialization { get; }
    }
}
