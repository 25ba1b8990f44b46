/*
 * Three status values: Error, Success and NotReported.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public enum TestStatusType
{
    Error,
    Success,
    NotReported
}
