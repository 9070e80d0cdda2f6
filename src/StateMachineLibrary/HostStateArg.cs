namespace StateMachineLibrary
{
    /// <summary>
    /// The argument handed to every state handler. The machine calls each member where its name
    /// says.
    /// </summary>
    public abstract class HostStateArg
    {
        /// <summary>
        /// Called when a handler starts to await an external trigger.
        /// </summary>
        public abstract void OnAwaitExternalTrigger();

        /// <summary>
        /// Called on entering a state other than the current one.
        /// </summary>
        public abstract void OnStateChange();

        /// <summary>
        /// Called when Run enters the initial state.
        /// </summary>
        public abstract void OnStateMachineReset();

        /// <summary>
        /// Called on re-entering the current state.
        /// </summary>
        public abstract void OnStateRefresh();
    }
}
