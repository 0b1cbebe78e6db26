// Stand-in for the Torritix agent (the host program that loads the plugins), which is not rebuilt here:
// it holds its registry path and plugin data folder as settings, the plugins it has by id, and the event handlers
// by event id, which RaiseEvent calls.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;

namespace Torritix.Genoa.Agent.Host
{
    /// <summary>
    /// Plays the agent's part for a plugin
    /// </summary>
    public class StandInAgent : IAgent
    {
        private readonly Dictionary<string, List<EventHandler<EventManagerArgs>>> _handlers = new Dictionary<string, List<EventHandler<EventManagerArgs>>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="StandInAgent" /> class.
        /// </summary>
        /// <param name="regPathAgentParam">Registry path of the agent's parameters under HKEY_LOCAL_MACHINE</param>
        /// <param name="pluginDataPath">Folder where the plugins keep their cache</param>
        public StandInAgent(string regPathAgentParam, string pluginDataPath)
        {
            RegPathAgentParam = regPathAgentParam;
            PluginDataPath = pluginDataPath;
        }

        /// <inheritdoc />
        public string RegPathAgentParam { get; }

        /// <inheritdoc />
        public string PluginDataPath { get; }

        /// <summary>
        /// The plugins the agent has, by id in any case
        /// </summary>
        public Dictionary<string, object> Plugins { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc />
        public object FindPluginById(string pluginId)
        {
            return Plugins.TryGetValue(pluginId, out object plugin) ? plugin : null;
        }

        /// <inheritdoc />
        public void NotifyPluginStateChanged()
        {
            Console.WriteLine($"{nameof(NotifyPluginStateChanged)}: a plugin's state changed");
        }

        /// <inheritdoc />
        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventId, out List<EventHandler<EventManagerArgs>> handlers))
                {
                    _handlers[eventId] = handlers = new List<EventHandler<EventManagerArgs>>();
                }
                handlers.Add(handler);
            }
        }

        /// <inheritdoc />
        public void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                if (_handlers.TryGetValue(eventId, out List<EventHandler<EventManagerArgs>> handlers))
                {
                    handlers.Remove(handler);
                }
            }
        }

        /// <summary>
        /// Calls the handlers registered for an event
        /// </summary>
        public void RaiseEvent(string eventId, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.TryGetValue(eventId, out List<EventHandler<EventManagerArgs>> registered) ? registered.ToArray() : new EventHandler<EventManagerArgs>[0];
            }
            foreach (EventHandler<EventManagerArgs> handler in handlers)
            {
                handler(this, args);
            }
        }
    }
}
