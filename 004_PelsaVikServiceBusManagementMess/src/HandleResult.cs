/*
 * Outcome of handling a message. The setters keep success exclusive of the dead-lettered and
 * deferred flags: setting either of those clears success, and setting success clears both. Shared
 * static instances stand for the three common outcomes.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public class HandleResult
{
    private bool _wasDeadLettered;
    private bool _wasDeferred;
    private bool _wasSuccessful;

    public bool WasSuccessful
    {
        get => _wasSuccessful;
        set {
            _wasSuccessful = value;
            // Setting false clears only success and leaves the other two flags as they are.
            if (value)
            {
                _wasDeadLettered = false;
                _wasDeferred = false;
            }
        }
    }

    public bool WasDeadLettered
    {
        get => _wasDeadLettered;
        internal set
        {
            _wasDeadLettered = value;
            if (value) WasSuccessful = false;
        }
    }

    public bool WasDeferred
    {
        get => _wasDeferred;
        internal set
        {
            _wasDeferred = value;
            if (value) WasSuccessful = false;
        }
    }

    public static HandleResult Deferred = new() { WasDeferred = true };
    public static HandleResult Success = new() { WasSuccessful = true };
    public static HandleResult DeadLettered = new() { WasDeadLettered = true };
}
