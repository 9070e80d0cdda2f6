using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using LoggerLibrary;

namespace StateMachineLibrary
{
    /// <summary>
    /// Runs an async handler on each state entry. Transitions happen one at a time, in the order
    /// their triggers arrive: a trigger that comes while a handler runs is applied after the
    /// handler finishes. A trigger that the current state does not permit is logged and ignored.
    /// </summary>
    public class StateMachineAsync<TState, TTrigger, TArg> : INotifyPropertyChanged where TArg : HostStateArg
    {
        #region members
        readonly string _name;
        readonly TState _initialState;
        readonly ILogger _logger;
        readonly Dictionary<TState, Func<TArg, Task>> _handlers = new Dictionary<TState, Func<TArg, Task>>();
        readonly Dictionary<TState, StateConfiguration<TState, TTrigger>> _configurations = new Dictionary<TState, StateConfiguration<TState, TTrigger>>();
        readonly object _queueLock = new object();
        Task _queueTail = Task.CompletedTask;
        // Cancelled when the current state is left (re-entries included); delayed triggers and
        // timeouts of that stay are then dropped.
        CancellationTokenSource _stateCts = new CancellationTokenSource();
        #endregion

        #region constructors
        public StateMachineAsync(string name, TState initialState, TArg arg, ILogger logger = null)
        {
            _name = name;
            _initialState = initialState;
            _logger = logger;
            State = initialState;
            LastState = initialState;
            HostStateArg = arg;
        }
        #endregion

        #region properties
        public TState State { get; private set; }
        public TState LastState { get; private set; }
        public TArg HostStateArg { get; private set; }
        #endregion

        #region publicAPI
        public void RegisterState(TState state, Func<TArg, Task> handler)
        {
            _handlers[state] = handler;
        }

        /// <summary>
        /// Gives the configuration of state, created on first use, for permitting its transitions.
        /// </summary>
        public StateConfiguration<TState, TTrigger> ConfigureState(TState state)
        {
            if (!_configurations.TryGetValue(state, out var configuration))
            {
                configuration = new StateConfiguration<TState, TTrigger>();
                _configurations[state] = configuration;
            }
            return configuration;
        }

        /// <summary>
        /// Enters the initial state and runs its handler.
        /// </summary>
        public void Run()
        {
            enqueue(() => enter(_initialState, true));
        }

        /// <summary>
        /// Applies a trigger from outside, such as a received frame, after those queued before it.
        /// Its transition ends the current external wait.
        /// </summary>
        public void FireExternal(object sender, TTrigger trigger)
        {
            enqueue(() => apply(trigger, CancellationToken.None));
        }

        /// <summary>
        /// Applies a trigger from a handler after delay. It is dropped if the machine has left the
        /// current state by then.
        /// </summary>
        public void Fire(TTrigger trigger, TimeSpan delay = default)
        {
            fireWhileInState(trigger, delay, _stateCts.Token);
        }

        /// <summary>
        /// Waits for an external trigger: if the machine is still in the current state when timeout
        /// runs out, timeoutTrigger fires. A timeout of -1 ms waits forever.
        /// </summary>
        public Task AwaitExternalTrigger(TimeSpan timeout, TTrigger timeoutTrigger)
        {
            HostStateArg.OnAwaitExternalTrigger();
            return fireWhileInState(timeoutTrigger, timeout, _stateCts.Token);
        }
        #endregion

        #region propertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region private
        Task fireWhileInState(TTrigger trigger, TimeSpan delay, CancellationToken stateToken)
        {
            return Task.Delay(delay, stateToken).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                    enqueue(() => apply(trigger, stateToken));
            });
        }

        void enqueue(Func<Task> step)
        {
            lock (_queueLock)
            {
                _queueTail = _queueTail.ContinueWith(_ => step()).Unwrap();
            }
        }

        async Task apply(TTrigger trigger, CancellationToken stateToken)
        {
            if (stateToken.IsCancellationRequested)
                return;

            if (_configurations.TryGetValue(State, out var configuration) && configuration.TryGetDestination(trigger, out TState destination))
                await enter(destination, false);
            else
                LogError($"{_name}: trigger '{trigger}' is not permitted in state '{State}', ignored.");
        }

        async Task enter(TState state, bool reset)
        {
            bool refresh = EqualityComparer<TState>.Default.Equals(state, State);
            _stateCts.Cancel();
            _stateCts = new CancellationTokenSource();
            LastState = State;
            State = state;
            LogInfo($"{_name}: '{LastState}' -> '{State}'");

            if (reset)
                HostStateArg.OnStateMachineReset();
            else if (refresh)
                HostStateArg.OnStateRefresh();
            else
                HostStateArg.OnStateChange();

            try
            {
                OnPropertyChanged("State");
                if (_handlers.TryGetValue(state, out var handler))
                    await handler(HostStateArg);
            }
            catch (Exception e)
            {
                LogError($"{_name}: state '{state}' threw: {e.Message}");
            }
        }

        void LogError(string error)
        {
            _logger?.LogError(error);
        }

        void LogInfo(string info)
        {
            _logger?.LogInfo(info);
        }
        #endregion
    }
}
