// Stand-in for the Torritix.SaInsights.Agent.Plugin.Common library of the agent, which is not to be had here:
// the registry monitor, the plugin ids and names, the inventory notifier and the data collection states.
// The monitor polls the key on a thread of its own where Windows would watch it with RegNotifyChangeKeyValue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.SaInsights.Agent.Plugin.Common
{
    /// <summary>
    /// Calls back when the values of a registry key change
    /// </summary>
    public sealed class RegistryMonitor : IDisposable
    {
        private const int PollIntervalInMilliseconds = 200;
        private readonly string _regRootKeyPath;
        private readonly string _monitorKeyValueName;
        private readonly Action<NotifyCode> _notifySubscribers;
        private readonly RegistryKey _baseKey;
        private readonly object _syncObject = new object();
        private CancellationTokenSource _cancel;

        /// <summary>
        /// What changed in the key
        /// </summary>
        public enum NotifyCode
        {
            /// <summary>The key was written</summary>
            LastWriteTimeChanged,

            /// <summary>A value of the key changed</summary>
            ValueChanged
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryMonitor" /> class.
        /// </summary>
        /// <param name="regRootKeyPath">Path of the key under the base key</param>
        /// <param name="monitorKeyValueName">The value to watch, or null for all of them</param>
        /// <param name="notifysubscribers">Called when the values change</param>
        /// <param name="baseKey">The base key, or null for HKEY_LOCAL_MACHINE</param>
        public RegistryMonitor(string regRootKeyPath, string monitorKeyValueName, Action<NotifyCode> notifysubscribers, RegistryKey baseKey)
        {
            _regRootKeyPath = regRootKeyPath;
            _monitorKeyValueName = monitorKeyValueName;
            _notifySubscribers = notifysubscribers;
            _baseKey = baseKey ?? Registry.LocalMachine;
        }

        /// <summary>
        /// Starts watching the key as it is now
        /// </summary>
        /// <param name="watchSubtree">Whether the names of the subkeys are watched too</param>
        public void Start(bool watchSubtree)
        {
            lock (_syncObject)
            {
                if (_cancel != null)
                {
                    return;
                }
                CancellationToken token = (_cancel = new CancellationTokenSource()).Token;
                string seen = ReadKey(watchSubtree);
                new Thread(() => Poll(token, seen, watchSubtree)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Stops watching; returns at once, without waiting on a callback that is running
        /// </summary>
        public void Stop()
        {
            lock (_syncObject)
            {
                _cancel?.Cancel();
                _cancel = null;
            }
        }

        /// <summary>
        /// Stops watching
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private void Poll(CancellationToken token, string seen, bool watchSubtree)
        {
            while (!token.WaitHandle.WaitOne(PollIntervalInMilliseconds))
            {
                string now = ReadKey(watchSubtree);
                if (now != seen && !token.IsCancellationRequested)
                {
                    seen = now;
                    _notifySubscribers(NotifyCode.ValueChanged);
                }
            }
        }

        private string ReadKey(bool watchSubtree)
        {
            using (RegistryKey key = _baseKey.OpenSubKey(_regRootKeyPath))
            {
                if (key == null)
                {
                    return string.Empty;
                }
                string[] names = _monitorKeyValueName == null ? key.GetValueNames() : new[] { _monitorKeyValueName };
                string values = string.Join("\n", names.Select(name => name + "=" + key.GetValue(name)));
                return watchSubtree ? values + "\n" + string.Join("\n", key.GetSubKeyNames()) : values;
            }
        }
    }

    /// <summary>
    /// Id and API version of a plugin
    /// </summary>
    public sealed class PluginIdentity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PluginIdentity" /> class.
        /// </summary>
        public PluginIdentity(string guid, string apiVersion)
        {
            Guid = guid;
            ApiVersion = apiVersion;
        }

        /// <summary>Id of the plugin</summary>
        public string Guid { get; }

        /// <summary>API version of the plugin</summary>
        public string ApiVersion { get; }
    }

    /// <summary>
    /// Ids of the SA Insights plugins
    /// </summary>
    public static class PluginLookup
    {
        /// <summary>The Policy Filter plugin</summary>
        public static readonly PluginIdentity SaPolicyFilter = new PluginIdentity("{A1A53ACA-CE89-4567-B6B2-1CA0CF3F537A}", "1.0");

        /// <summary>The inventory plugin</summary>
        public static readonly PluginIdentity SaInventory = new PluginIdentity("{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}", "1.0");
    }

    /// <summary>
    /// Constants of the SA Insights plugins
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Names of the plugins whose policies the Policy Filter rewrites, by id in any case; the names are the stand-in's labels
        /// </summary>
        public static readonly Dictionary<string, string> PluginIdToNameDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}", "App Usage Plugin" },
            { "{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", "Feedback Plugin" },
            { "{5BAA2148-66DD-4460-BFA3-E6EA38BED598}", "Notification Plugin" },
            { "{E1BD7937-B421-43D2-B44A-2275B00BCDEF}", "User Control Plugin" }
        };
    }

    /// <summary>
    /// The inventory plugin, as it receives notifications from other plugins
    /// </summary>
    public interface IReceivesInventoryNotification
    {
        /// <summary>
        /// Receives a notification
        /// </summary>
        void OnInventoryNotification(string senderPluginId, InventoryNotification notification);
    }

    /// <summary>
    /// Hands a plugin's notifications on to the inventory plugin through the agent
    /// </summary>
    public class InventoryNotifier
    {
        private readonly IAgent _agent;
        private readonly AgentPluginInfo _pluginInfo;
        private readonly string _pluginId;
        private readonly Func<ILog> _logCtx;

        /// <summary>
        /// Initializes a new instance of the <see cref="InventoryNotifier" /> class.
        /// </summary>
        public InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginId, Func<ILog> logCtx)
        {
            _agent = agent;
            _pluginInfo = pluginInfo;
            _pluginId = pluginId;
            _logCtx = logCtx;
        }

        /// <summary>
        /// Hands a notification on to the inventory plugin
        /// </summary>
        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            if (!(_agent.FindPluginById(PluginLookup.SaInventory.Guid) is IReceivesInventoryNotification inventory))
            {
                _logCtx()?.Warning($"{nameof(NotifyInventoryPlugin)}: The agent has no inventory plugin");
                return;
            }
            _logCtx()?.Trace($"{nameof(NotifyInventoryPlugin)}: {_pluginInfo.PluginName} sends {notification.type}");
            inventory.OnInventoryNotification(_pluginId, notification);
        }
    }
}

namespace Torritix.SaInsights.Agent.Plugin.Common.Enums
{
    /// <summary>
    /// How much data the plugins collect, as telemetry management sets it
    /// </summary>
    public enum DataCollectionState
    {
        /// <summary>Collection is enabled, the default</summary>
        Enabled = 0,

        /// <summary>Collection is enabled, without the user's controls</summary>
        EnabledWithNoUserControl = 1,

        /// <summary>Collection is disabled</summary>
        CompletelyDisabled = 2
    }
}
