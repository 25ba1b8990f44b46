/*
 * Holds a queue's administration properties and whether initialization created it. Only this
 * assembly can construct one.
 */
using Azure.Messaging.ServiceBus.Administration;

namespace PelsaVik.ServiceBus.Management.Messaging
{
    public class QueueInitializationResponse
    {
        public QueueProperties Queue { get; }
        public bool Created { get; }

        internal QueueInitializationResponse(QueueProperties queue, bool created)
        {
            Queue = queue;
            Created = created;
        }
    }
}
