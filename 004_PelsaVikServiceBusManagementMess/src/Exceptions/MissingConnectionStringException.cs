/*
 * Exception for a tenant that lacks a connection string; its message includes the tenant id.
 */
namespace PelsaVik.ServiceBus.Management.Messaging.Exceptions;

public class MissingConnectionStringException : Exception
{
    public MissingConnectionStringException(string tenantId) : base(
        $"The tenant {tenantId} appears to be misconfigured as there was no connection string found")
    {
    }
}
