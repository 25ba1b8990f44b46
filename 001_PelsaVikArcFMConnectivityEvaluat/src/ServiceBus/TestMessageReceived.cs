/*
 * Message contract whose only content is one settable string, Message.
 */
using Azure.Messaging.ServiceBus;
using PelsaVik.KvStorage.Contracts;
using PelsaVik.KvStorage.Contracts.Resources;
using Serilog;

namespace PelsaVik.ArcFMConnectivityEvaluator.ServiceBus
{
    public class TestMessageReceived
    {
        public string Message { get; set; }
    }
}
