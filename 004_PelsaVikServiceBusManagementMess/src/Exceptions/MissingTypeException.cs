/*
 * Exception for a message whose type cannot be resolved from its MessageType property.
 */
namespace PelsaVik.ServiceBus.Management.Messaging.Exceptions;

public class MissingTypeException : Exception
{
    public MissingTypeException() : base("Make sure messages have a user property of MessageType, or the .net type is not loaded")
    {
    }
}
