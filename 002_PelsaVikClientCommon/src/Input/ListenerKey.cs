namespace PelsaVik.Client.Common.Input
{
    /// <summary>
    /// Represents a set of keys that the listeners can be created with.
    /// </summary>
    public enum ListenerKey
    {        
        /// <summary>
        /// Members take implicit values from zero, so reordering changes their numbers.
        /// </summary>
        Escape,
        Enter,
        Space
    }
}
