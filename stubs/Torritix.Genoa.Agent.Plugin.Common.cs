// Stand-in for the Torritix.Genoa.Agent.Plugin.Common library of the agent, which is not to be had here:
// the base of every plugin with its worker thread, the plugin cache, the Policy Filter's policy and inventory notifications.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// State of a plugin
    /// </summary>
    public enum ManagerState
    {
        /// <summary>The plugin is stopped</summary>
        Stopped,

        /// <summary>The plugin is starting</summary>
        Starting,

        /// <summary>The plugin is running</summary>
        Running,

        /// <summary>The plugin is disabled</summary>
        Disabled
    }

    /// <summary>
    /// Base of a plugin: one worker thread runs OnPluginStarting, then OnPluginProcess at once and again on each
    /// wake-up or after ThreadSleepTime, until Stop, then OnPluginStopping.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _worker;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAgentPlugin" /> class.
        /// </summary>
        /// <param name="agent">Parent agent reference</param>
        /// <param name="prefix">Prefix of the plugin's log lines</param>
        protected BaseAgentPlugin(IAgent agent, string prefix)
        {
            Agent = agent;
            Log = new ConsoleLog(prefix);
        }

        /// <summary>The agent that loaded the plugin</summary>
        protected IAgent Agent { get; }

        /// <summary>Log of the plugin</summary>
        protected ILog Log { get; }

        /// <summary>Milliseconds between two runs of OnPluginProcess when nothing wakes the plugin</summary>
        protected int ThreadSleepTime { get; set; } = Timeout.Infinite;

        /// <summary>Wakes the worker thread to run OnPluginProcess</summary>
        protected AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);

        /// <summary>
        /// Wakes the worker thread to run OnPluginProcess
        /// </summary>
        protected void WakeupPlugin()
        {
            WakeUpEvent.Set();
        }

        /// <summary>
        /// Get a representation of the plugin state and configuration
        /// </summary>
        public abstract AgentPluginInfo GetAgentPluginInfo();

        /// <summary>Runs once on the worker thread as the plugin starts</summary>
        protected abstract void OnPluginStarting();

        /// <summary>Runs on the worker thread on each wake-up</summary>
        protected abstract void OnPluginProcess();

        /// <summary>Runs once on the worker thread as the plugin stops</summary>
        protected abstract void OnPluginStopping();

        /// <summary>
        /// Starts the worker thread, and returns once OnPluginStarting and the first OnPluginProcess have run
        /// </summary>
        public void Start()
        {
            using (var started = new ManualResetEvent(false))
            {
                _stopEvent.Reset();
                _worker = new Thread(() => Run(started)) { IsBackground = true };
                _worker.Start();
                started.WaitOne();
            }
        }

        /// <summary>
        /// Stops the worker thread, and returns once OnPluginStopping has run
        /// </summary>
        public void Stop()
        {
            _stopEvent.Set();
            _worker?.Join();
            _worker = null;
        }

        private void Run(ManualResetEvent started)
        {
            OnPluginStarting();
            OnPluginProcess();
            started.Set();
            WaitHandle[] handles = { _stopEvent, WakeUpEvent };
            while (WaitHandle.WaitAny(handles, ThreadSleepTime) != 0)
            {
                OnPluginProcess();
            }
            OnPluginStopping();
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    /// <summary>
    /// Kinds of notification to the inventory plugin
    /// </summary>
    public enum InventoryNotificationType
    {
        /// <summary>A plugin took a new policy</summary>
        PolicyUpdate
    }

    /// <summary>
    /// Notification to the inventory plugin
    /// </summary>
    public class InventoryNotification
    {
        /// <summary>Kind of the notification</summary>
        public InventoryNotificationType type { get; set; }

        /// <summary>What the notification carries</summary>
        public object NotificationPayload { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.PolicyFilter
{
    /// <summary>
    /// The Policy Filter's policy, version 1
    /// </summary>
    public class PolicyFilterPolicy_V1
    {
        /// <summary>Whether the telemetry-control override in the registry is ignored</summary>
        public bool IgnoreRegistryOverride { get; set; }
    }

    /// <summary>
    /// Parses the Policy Filter's policy
    /// </summary>
    public sealed class PolicyFilterPolicyManagement
    {
        private readonly ILog _log;

        private PolicyFilterPolicyManagement(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Gets the policy management that logs to the given log
        /// </summary>
        public static PolicyFilterPolicyManagement GetInstance(ILog log)
        {
            return new PolicyFilterPolicyManagement(log);
        }

        /// <summary>
        /// Parses a policy
        /// </summary>
        /// <returns>The parsed policy, or null when it is empty or not valid</returns>
        public PolicyFilterPolicy_V1 ValidateAndMigrate(PluginPolicy rawPolicy)
        {
            if (string.IsNullOrWhiteSpace(rawPolicy?.Policy))
            {
                _log?.Error($"{nameof(ValidateAndMigrate)}: Policy is empty");
                return null;
            }

            try
            {
                return JObject.Parse(rawPolicy.Policy).ToObject<PolicyFilterPolicy_V1>();
            }
            catch (JsonException e)
            {
                _log?.Error($"{nameof(ValidateAndMigrate)}: Policy is not valid: {e.Message}");
                return null;
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    /// <summary>
    /// Cached data of a plugin that receives policies
    /// </summary>
    public interface IPolicyReceiverPluginData
    {
        /// <summary>Iteration of the newest policy received</summary>
        long PolicyIteration { get; set; }
    }

    /// <summary>
    /// Cache of a plugin's data, kept in a file in the agent's plugin data folder so that a restart reads it back
    /// </summary>
    public abstract class BasePluginDataUtility<T> where T : class, new()
    {
        private readonly object _syncObject = new object();
        private readonly IAgent _agent;
        private readonly ILog _log;
        private T _data;

        /// <summary>
        /// Initializes a new instance of the <see cref="BasePluginDataUtility{T}" /> class.
        /// </summary>
        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _agent = agent;
            _log = log;
        }

        /// <summary>Name of the plugin's cache</summary>
        protected abstract string PluginCacheIdentifier { get; }

        private string CacheFile => Path.Combine(_agent.PluginDataPath, PluginCacheIdentifier + ".json");

        private T Data
        {
            get
            {
                if (_data == null)
                {
                    _data = File.Exists(CacheFile) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(CacheFile)) : new T();
                    _log?.Trace($"{nameof(BasePluginDataUtility<T>)}: Cache read from {CacheFile}");
                }
                return _data;
            }
        }

        /// <summary>
        /// Reads a value from the cached plugin data
        /// </summary>
        public TResult ReadPluginData<TResult>(Func<T, TResult> reader)
        {
            lock (_syncObject)
            {
                return reader(Data);
            }
        }

        /// <summary>
        /// Changes the cached plugin data
        /// </summary>
        public void UpdatePluginData(Action<T> updater)
        {
            lock (_syncObject)
            {
                updater(Data);
            }
        }

        /// <summary>
        /// Writes the cached plugin data to its file
        /// </summary>
        public void SecureSavePluginCache()
        {
            lock (_syncObject)
            {
                Directory.CreateDirectory(_agent.PluginDataPath);
                File.WriteAllText(CacheFile, JsonConvert.SerializeObject(Data));
                _log?.Trace($"{nameof(SecureSavePluginCache)}: Cache saved to {CacheFile}");
            }
        }
    }
}
