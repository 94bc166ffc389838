using System;
using System.Collections.Generic;

namespace AgentManager.BLL.EventAggregator
{
    /// <summary>
    /// One bus for the whole process. SendMessage hands the message at once, on the sender's
    /// thread, to every handler registered for its type.
    /// </summary>
    public class EventAggregator
    {
        private static readonly EventAggregator _instance = new EventAggregator();

        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public static EventAggregator GetInstance()
        {
            return _instance;
        }

        public void RegisterHandler<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out var list))
                    _handlers[typeof(T)] = list = new List<Delegate>();
                list.Add(handler);
            }
        }

        public void SendMessage<T>(T message)
        {
            Delegate[] handlers;
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(typeof(T), out var list))
                    return;
                handlers = list.ToArray();
            }

            foreach (Action<T> handler in handlers)
                handler(message);
        }
    }
}
