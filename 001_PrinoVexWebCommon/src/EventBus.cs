/*
 * A registry of named in-process publish/subscribe buses. Each bus keeps its handlers per payload
 * type, and Publish hands one shared message to every handler of that type, running each handler
 * on its own task. Subscribe, Unsubscribe, Publish and Dispose all lock the same subscriber
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrinoVex.Web.Common
{
    public class EventBus : IEventBus, IDisposable
    {
        /// <summary>
        /// A plain dictionary, so GetInstance takes its lock; each bus locks its own subscribers.
        /// </summary>
        private static readonly Dictionary<string, EventBus> _eventBuses = new Dictionary<string, EventBus>();

        /// <summary>
        /// The first call with a name creates its bus, and later calls with that name return the
        /// same one. There is no removal, so each bus lasts for the life of the process.
        /// </summary>
        public static EventBus GetInstance(string EventBusName)
        {
            lock (_eventBuses)
            {
                if (_eventBuses.ContainsKey(EventBusName))
                {
                    return _eventBuses[EventBusName];
                }

                var _eventbus = new EventBus();
                _eventBuses.Add(EventBusName, _eventbus);
                return _eventbus;
            }
        }

        private readonly Dictionary<Type, List<Delegate>> _subscribers;

        private EventBus()
        {
            _subscribers = new Dictionary<Type, List<Delegate>>();
        }

        public void Publish<T>(string EventName, T EventPayload, string Origin = null)
        {
            // A null payload is dropped, and no handler sees it.
            if (EventPayload == null) { return; }

            lock (_subscribers)
            {
                if (!_subscribers.ContainsKey(typeof(T))) { return; }

                var handlers = _subscribers[typeof(T)];

                if (handlers == null || handlers.Count == 0) { return; }

                var @event = new EventMessage<T>(EventName, EventPayload, Origin);

                // The dictionary is keyed by typeof(T), and Subscribe only adds
                // Action<EventMessage<T>> under that key, so the cast succeeds.
                foreach (var handler in handlers.Select(item => item as Action<EventMessage<T>>))
                {
                    // Publish does not wait for handlers to run, so they may run in any order and
                    // after Publish returns.
                    Task.Factory.StartNew(() => handler?.Invoke(@event));
                }
            }
        }

        public void Subscribe<T>(Action<EventMessage<T>> EventHandler)
        {
            lock (_subscribers)
            {
                var handlers = _subscribers.ContainsKey(typeof(T)) ? _subscribers[typeof(T)] : new List<Delegate>();

                // Relies on delegate equality, so subscribing the same handler twice leaves one
                // entry.
                if (!handlers.Contains(EventHandler))
                {
                    handlers.Add(EventHandler);
                }

                _subscribers[typeof(T)] = handlers;
            }
        }

        public void Unsubscribe<T>(Action<EventMessage<T>> EventHandler)
        {
            lock (_subscribers)
            {
                if (!_subscribers.ContainsKey(typeof(T))) { return; }

                var handlers = _subscribers[typeof(T)];

                if (handlers.Contains(EventHandler))
                {
                    handlers.Remove(EventHandler);
                }

                // Drops an emptied list, so Publish later takes the early return on a missing key.
                if (handlers.Count == 0)
                {
                    _subscribers.Remove(typeof(T));
                }
            }
        }

        public void Dispose()
        {
            // The bus stays in the static registry, so GetInstance still returns this same bus,
            // now with no subscribers.
            lock (_subscribers)
            {
                _subscribers?.Clear();
            }
        }
    }
}
