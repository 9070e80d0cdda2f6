using System.Collections.Generic;

namespace StateMachineLibrary
{
    /// <summary>
    /// The transitions that one state permits, each a trigger and its destination.
    /// </summary>
    public class StateConfiguration<TState, TTrigger>
    {
        readonly Dictionary<TTrigger, TState> _transitions = new Dictionary<TTrigger, TState>();

        /// <summary>
        /// Permits trigger to lead to destination; returns this configuration for chaining.
        /// </summary>
        public StateConfiguration<TState, TTrigger> Permit(TTrigger trigger, TState destination)
        {
            _transitions[trigger] = destination;
            return this;
        }

        /// <summary>
        /// Gives the destination that trigger leads to, or false when it is not permitted.
        /// </summary>
        public bool TryGetDestination(TTrigger trigger, out TState destination)
        {
            return _transitions.TryGetValue(trigger, out destination);
        }
    }
}
