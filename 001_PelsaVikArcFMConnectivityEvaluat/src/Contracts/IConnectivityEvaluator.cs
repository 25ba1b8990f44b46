/*
 * Contract for an evaluator that exposes a header, a visibility flag and a deep-link name, and
 * reacts to a selected application or to deep-link arguments.
 */
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Desktop.Common.ViewModels;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Contracts
{
    public interface IConnectivityEvaluator
    {
        TextHeaderViewModel Header { get; }
        bool IsVisible { get; set; }
        string DeepLinkName { get; }

        Task AppSelected(IApplicationRequirements requirements);
        Task ProcessDeepLink(DeepLinkArgs deepLinkArgs);
    }
}
