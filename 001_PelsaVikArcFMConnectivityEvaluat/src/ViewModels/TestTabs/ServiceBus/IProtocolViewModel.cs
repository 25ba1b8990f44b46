/*
 * A Service Bus protocol test that can be toggled on or off, run with an optional output folder,
 * and given received test messages.
 */
using System.Threading.Tasks;
using PelsaVik.ArcFMConnectivityEvaluator.ServiceBus;

namespace PelsaVik.ArcFMConnectivityEvaluator.ViewModels.TestTabs.ServiceBus
{
    public interface IProtocolViewModel
    {
        bool IsEnabled { get; set; }
        Task RunTest(string outputFolder = null);
        Task MessageReceived(TestMessageReceived message);
    }
}
