/*
 * Filters other plugins' policies according to a data-collection state that comes from the plugin
 * cache, a registry override, or this plugin's own policy. OnSetPolicies stores an incoming policy
 * and wakes the worker thread. The base class then calls OnPluginProcess: at least hourly, or
 * sooner when woken by a new policy or a registry change notification. OnPluginProcess applies the
 * stored policy, then resets or reads the registry override and passes the result to
 * SaveCollectionStateToDisk. When the state changes, that method persists it and fires the
 * callback given to RegisterForPolicyModifications, and the host can then call ModifyPolicies to
 * rewrite boolean keys in the listed plugins' JSON policies. OnPluginStarting must run before
 * processing, because it creates the registry wrapper and loads the cached state. The lock guards
 * state shared between the host's threads and the worker thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Helper;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.PolicyFilter;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.SaInsights.Agent.Plugin.Common;
using Torritix.SaInsights.Agent.Plugin.Common.Enums;
using SaCommonConstants = Torritix.SaInsights.Agent.Plugin.Common.Constants;
using Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter
{
    /// <summary>
    ///  Represents a Policy Filter Plugin
    /// </summary>
    [Plugin("{A1A53ACA-CE89-4567-B6B2-1CA0CF3F537A}", "Policy Filter Plugin", Version = "1.0")]
    [PluginRequires(Id = "{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}", Version = "1.0")]

    public sealed class PolicyFilterPlugin : BaseAgentPlugin, IModifiesPolicy, IReceivesPolicy
    {
        /// <summary>
        /// Guards managerState, the pending policy and its force flag, the parsed policy, and the
        /// cache update-and-save pair in SaveCollectionStateToDisk.
        /// </summary>
        private readonly object syncObject = new object();
        /// <summary>
        /// Reads, updates and saves the plugin cache, which holds the last seen PolicyIteration and
        /// the persisted DataCollectionState.
        /// </summary>
        private IPolicyFilterManagerDataUtility _policyFilterManagerDataUtility = null;
        /// <summary>
        /// Read once from the assembly file in the constructor and reported as PluginVersion.
        /// </summary>
        private readonly string _pluginFileVersion;
        /// <summary>
        /// Last policy that passed ValidateAndMigrate; null until one arrives. Only its
        /// IgnoreRegistryOverride flag is consulted here.
        /// </summary>
        private PolicyFilterPolicy_V1 _policyFilterPolicy;

        /// <summary>
        /// Minutes between scheduled runs; the constant below turns 60 into 60 * 60 * 1000 =
        /// 3,600,000 ms.
        /// </summary>
        private const int sleepRetryTimeInMin = 60;
        /// <summary>
        /// Thread sleep time value: 60 minutes.
        /// </summary>
        private const int sleepTimeInMilliseconds = sleepRetryTimeInMin * 60 * 1000;

        /// <summary>
        /// Starts as Stopped; SetManagerState ignores a request for the state that is already set.
        /// </summary>
        private ManagerState managerState = ManagerState.Stopped;
        /// <summary>
        /// Chooses the branch in ModifyPolicies. It is loaded from the cache on start and
        /// afterwards changed only by SaveCollectionStateToDisk.
        /// </summary>
        private DataCollectionState dataCollectionState;
        /// <summary>
        /// Host callback stored by RegisterForPolicyModifications and invoked after the collection
        /// state changes; null until registered.
        /// </summary>
        private Action policyReloadTrigger = null;

        /// <summary>
        /// Created in the constructor and handed to each PolicyFilterRegistry built in
        /// OnPluginStarting.
        /// </summary>
        private IRegistryManager registryManager = null;
        private IDPAPIManager dpapiManager = null;
        /// <summary>
        /// Exists only between OnPluginStarting and OnPluginStopping; it is disposed and set to
        /// null on stop.
        /// </summary>
        private IPolicyFilterRegistry policyFilterRegistry = null;

        /// <summary>
        /// Hands a policy from OnSetPolicies to the worker thread; OnPluginProcess clears it after
        /// processing.
        /// </summary>
        private PluginPolicy _newPluginPolicy = null;
        private bool _forceApplyPolicies = false;
        /// <summary>
        /// Stays null if creating it fails in OnPluginStarting, which is why it is used with ?.
        /// </summary>
        private InventoryNotifier _notifier = null;

        /// <summary>
        ///  Initializes a new instance of the Policy Filter Plugin class
        /// </summary>
        /// <param name="agent">Parent agent reference</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public PolicyFilterPlugin(IAgent agent) : base(agent, "PLFT")
        {
            // The base constructor has already received agent; this throws ArgumentNullException
            // so a null agent never reaches the helpers built below.
            ValidationUtils.ThrowIfArgumentNull(agent, nameof(agent));

            try
            {
                // FileVersion of the file this assembly was loaded from; a missing file surfaces
                // as the FileNotFoundException the docs mention.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _pluginFileVersion = version.FileVersion;

                // The logger is passed as a lambda so the registry manager reads Log when it logs,
                // not when it is built.
                registryManager = new RegistryManager(() => Log);

                dpapiManager = new DPAPIManager();

                // Base-class wait between OnPluginProcess runs: 3,600,000 ms, unless WakeUpEvent
                // is set first.
                ThreadSleepTime = sleepTimeInMilliseconds;

                _policyFilterManagerDataUtility = new PolicyFilterManagerDataUtility(Agent, Log);
            }
            catch (Exception ex)
            {
                // Log may not be ready this early, hence ?.; the bare throw rethrows with the
                // original stack so construction fails.
                Log?.Error("PolicyFilterPlugin: Exception: " + ex.Message);
                Log?.Trace("PolicyFilterPlugin: Stack Trace: " + ex.StackTrace);
                throw;
            }

            // Registered only after setup succeeded; OnPluginStopping unregisters with the same
            // event id and handler.
            Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        #region Agent Plugin overrides

        /// <summary>
        /// Get a representation of the plugin state and configuration
        /// </summary>
        /// <returns>Agent plugin info</returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo pluginInfo = new AgentPluginInfo();
            // Locked so managerState is read consistently with writes in SetManagerState.
            lock (syncObject)
            {
                pluginInfo.PluginName = "Policy Filter Plugin";
                pluginInfo.PluginGuid = PluginLookup.SaPolicyFilter.Guid;
                pluginInfo.PluginVersion = _pluginFileVersion;
                pluginInfo.PluginDescription = Resources.PluginDescriptionPolicyFilter;
                pluginInfo.PluginApiVersion = PluginLookup.SaPolicyFilter.ApiVersion;
                pluginInfo.PluginState = GetManagerStateString(managerState);
                // Enabled and PoliciesEnforced are reported as true whatever managerState is.
                pluginInfo.PluginEnabled = true;
                pluginInfo.PoliciesEnforced = true;
            }
            return pluginInfo;
        }

        /// <summary>
        /// This method is called when the Policy Filter receives a policy
        /// </summary>
        /// <param name="newPolicies"></param>
        /// <param name="forceApply"></param>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            // Nothing is stored and the worker is not woken for a null argument.
            if (newPolicies == null)
            {
                Log.Debug(nameof(OnSetPolicies) + ": No new policy");
                return;
            }

            // Any object that is not a PluginPolicy is logged and dropped.
            PluginPolicy newPolicy = newPolicies as PluginPolicy;
            if (newPolicy == null)
            {
                Log.Error($"{nameof(OnSetPolicies)}: newPolicies is wrong type");
                return;
            }

            Log.Info(nameof(OnSetPolicies) + ": newPolicies set");
            // Only the latest policy is kept: a policy not yet picked up by OnPluginProcess is
            // overwritten, together with its force flag.
            lock (syncObject)
            {
                _newPluginPolicy = newPolicy;
                _forceApplyPolicies = forceApply;
            }

            try
            {
                // Wakes the worker so the policy is handled now instead of after up to 60 minutes;
                // a failure is only logged, and the policy stays pending for the next scheduled
                // run.
                WakeUpEvent?.Set();
            }
            catch (Exception ex)
            {
                Log?.Error("OnSetPolicies: Failed to set policy processing event. " + ex.Message);
                Log?.Trace("OnSetPolicies: Stack Trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs the same validation as ProcessPolicy but stores nothing; returns true exactly when
        /// ValidateAndMigrate yields a parsed policy.
        /// </summary>
        public bool IsValid(PluginPolicy rawPolicy)
        {
            if (PolicyFilterPolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Private Methods

        #region Manager State

        /// <summary>
        /// Manager State
        /// </summary>
        /// <param name="state">State value</param>
        /// <returns>State string</returns>
        private string GetManagerStateString(ManagerState state)
        {
            // Maps a state to its display string; any value without a case reports Unknown.
            switch (state)
            {
                case ManagerState.Running:
                    return Resources.ManagerStateActive;

                case ManagerState.Stopped:
                    return Resources.ManagerStateStopped;

                case ManagerState.Starting:
                    return Resources.ManagerStateStarting;

                case ManagerState.Disabled:
                    return Resources.ManagerStateDisabled;

                default:
                    return Resources.ManagerStateUnknown;
            }
        }

        /// <summary>
        /// Perform initialization as plugin is starting
        /// </summary>
        protected override void OnPluginStarting()
        {
            // The change is logged and announced to the agent inside SetManagerState.
            SetManagerState(ManagerState.Starting);

            if (managerState != ManagerState.Starting)
            {
                return;
            }

            try
            {
                // The notifier gets a snapshot of the plugin info taken now, while the state is
                // Starting. A failure leaves _notifier null, and ProcessPolicy then skips
                // notifications.
                _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), PluginLookup.SaPolicyFilter.Guid, () => Log);
            }
            catch (Exception ex)
            {
                Log?.Error($"{nameof(OnPluginStarting)}: Error creating cache");
                Log?.Trace("ModifyPolicy: Stack Trace: " + ex.StackTrace);
            }

            // A fresh registry wrapper is built on each start and released in
            // ReleaseTelemetryControlUpdateCallbacks.
            policyFilterRegistry = new PolicyFilterRegistry(
                Agent,
                registryManager,
                dpapiManager,
                () => Log
            );

            // Must follow the registry creation, since the subscribe method does nothing while
            // policyFilterRegistry is null.
            SetTelemetryControlUpdateCallback();

            // The cached int is cast straight to the enum. This sets the ModifyPolicies branch
            // before any registry override is read.
            dataCollectionState = (DataCollectionState)_policyFilterManagerDataUtility.ReadPluginData<int>((cache) =>
            {
                return cache.DataCollectionState;
            });

            SetManagerState(ManagerState.Running);
        }

        /// <summary>
        /// Handles PowerBroadcast event, specifically Suspend.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            // Pattern match to the power event args; any other args type is logged and ignored.
            if (!(e is PowerBroadcastEventArgs args))
            {
                Log?.Error($"{nameof(OnPowerBroadcastEvent)}: args is not valid.");
                return;
            }

            Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");

            // Only Suspend is handled: the cache is saved so the iteration and collection state
            // survive the suspend. A save failure is logged, not thrown to the event source.
            if (args.Status == PowerBroadcastStatusChange.Suspend)
            {
                Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is entering into suspension. Saving Cache.");
                try
                {
                    _policyFilterManagerDataUtility.SecureSavePluginCache();
                }
                catch (Exception ex)
                {
                    Log.Error($"{nameof(OnPowerBroadcastEvent)}: Failed saving plugin cache during suspension. Exception: {ex.Message}");
                    Log.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Update manager state and trigger callback
        /// </summary>
        /// <param name="state">Plugin manager state</param>
        private void SetManagerState(ManagerState state)
        {
            // State write and agent notification happen under the same lock; GetAgentPluginInfo
            // takes this lock too, and Monitor locks allow re-entry on the same thread.
            lock (syncObject)    // protect write to plugin state
            {
                // A repeated state produces no log entry and no agent notification.
                if (managerState == state)
                {
                    // No change, return
                    return;
                }

                switch (state)
                {
                    case ManagerState.Running:
                        Log?.Info(Resources.logMsgManagerStateActive);
                        break;

                    case ManagerState.Starting:
                        Log?.Info(Resources.logMsgManagerStateStarting);
                        break;

                    case ManagerState.Stopped:
                        Log?.Info(Resources.logMsgManagerStateStopped);
                        break;

                    case ManagerState.Disabled:
                        Log?.Info(Resources.logMsgManagerStateDisabled);
                        break;
                }
                // The field is set before the agent is notified, so a read during the notification
                // sees the new state.
                managerState = state;
                Agent.NotifyPluginStateChanged();
            }
        }

        #endregion

        /// <summary>
        /// Plugin operations
        /// </summary>
        protected override void OnPluginProcess()
        {
            // The pending policy is handled first so the IgnoreRegistryOverride check below sees
            // the newest parsed policy.
            if (_newPluginPolicy != null)
            {
                ProcessPolicy(_newPluginPolicy);
                _newPluginPolicy = null;
            }

            // With the override disabled by policy, the state is reset to the enum's default value
            // and the registry settings are deleted. The registry is not read, and
            // SaveCollectionStateToDisk acts only if the state was not already the default.
            if (_policyFilterPolicy != null && _policyFilterPolicy.IgnoreRegistryOverride)
            {
                Log?.Info($"OnPluginProcess: Registry override disabled via policy");
                SaveCollectionStateToDisk((int)default(DataCollectionState));
                policyFilterRegistry.DeleteTelemetryControlSettings();
                return;
            }

            // Placeholder; the value is used only when the registry read reports that an override
            // was found.
            int dwordValue = -1;
            bool overrideFound = false;
            try
            {
                // Check for telemetry control override
                overrideFound = policyFilterRegistry.GetTelemetryControlSetting(ref dwordValue);
            }
            catch (Exception e)
            {
                Log?.Error("OnPluginProcess: Exception: " + e.Message);
                Log?.Trace("OnPluginProcess: Stack Trace: " + e.StackTrace);
            }

            // No override, or a failed read, leaves the current collection state untouched.
            if (!overrideFound)
            {
                Log?.Trace($"OnPluginProcess - Override was not found");
                return;
            }

            Log?.Trace($"{nameof(OnPluginProcess)} - Override was found: {dwordValue}");

            // The raw registry number goes through unchecked. A value with no matching enum member
            // matches no case in ModifyPolicies, so policies are then left as they are.
            SaveCollectionStateToDisk(dwordValue);
        }

        /// <summary>
        /// Plugin cleanup as plugin is stopping
        /// </summary>
        protected override void OnPluginStopping()
        {
            Log?.Trace("OnPluginStopping: Stopping plugin.");
            // The cache is saved first, while the data utility is still in use, before the event
            // and registry hooks are released.
            _policyFilterManagerDataUtility.SecureSavePluginCache();

            // Same event id and handler as the registration in the constructor.
            Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);

            ReleaseTelemetryControlUpdateCallbacks();

            // Set last, so the agent learns of Stopped only after cleanup.
            SetManagerState(ManagerState.Stopped);
        }

        /// <summary>
        /// Called when the telemetry control setting has been updated
        /// </summary>
        private void PolicyFilterRegistry_TelemetryControlUpdated(object sender, EventArgs e)
        {
            // A registry change wakes the worker so OnPluginProcess reads the new override now
            // rather than at the next hourly run.
            Log?.Info("PolicyFilterRegistry_TelemetryControlUpdated - Received notification waking up plugin");
            WakeupPlugin();
        }

        /// <summary>
        /// Called during OnPluginStopping
        /// </summary>
        private void ReleaseTelemetryControlUpdateCallbacks()
        {
            // Unsubscribes before disposing so no change notification arrives during disposal; the
            // null check makes a second call do nothing.
            if (policyFilterRegistry != null)
            {
                policyFilterRegistry.TelemetryControlUpdated -= PolicyFilterRegistry_TelemetryControlUpdated;
                policyFilterRegistry.Dispose();
                policyFilterRegistry = null;
            }
        }

        /// <summary>
        /// Called during OnPluginStarting
        /// </summary>
        private void SetTelemetryControlUpdateCallback()
        {
            // Does nothing if the registry wrapper has not been created.
            if (policyFilterRegistry != null)
            {
                policyFilterRegistry.TelemetryControlUpdated += PolicyFilterRegistry_TelemetryControlUpdated;
            }
        }

        /// <summary>
        /// Records a newer policy iteration in the cache, then validates and applies the policy.
        /// The policy is applied even when its iteration is not newer: with cached 5 and received
        /// 3, the cache keeps 5, but the received policy is still parsed and stored.
        /// </summary>
        private void ProcessPolicy(PluginPolicy newPluginPolicy)
        {
            Log.Info($"{nameof(ProcessPolicy)}: Version: {newPluginPolicy.PolicyVersion}, Iteration: {newPluginPolicy.PolicyIteration}");

            // Check we havent seen a more up to date policy
            long currentIteration = _policyFilterManagerDataUtility.ReadPluginData<long>((cache) =>
            {
                return cache.PolicyIteration;
            });

            // Only a strictly greater iteration is stored; an equal one, say 5 and 5, writes
            // nothing.
            if (newPluginPolicy.PolicyIteration > currentIteration)
            {
                Log.Info($"{nameof(ProcessPolicy)}: Caching updated policy, current iteration: {currentIteration}, received: {newPluginPolicy.PolicyIteration}");

                // Store the iteration for later
                _policyFilterManagerDataUtility.UpdatePluginData((cache) =>
                {
                    cache.PolicyIteration = newPluginPolicy.PolicyIteration;
                });

                // Saved at once so the higher iteration persists even if processing stops below.
                _policyFilterManagerDataUtility.SecureSavePluginCache();
            }

            // Checked after the iteration update, so an empty policy still advances the cached
            // iteration.
            if (string.IsNullOrWhiteSpace(newPluginPolicy.Policy))
            {
                Log.Error($"{nameof(ProcessPolicy)}: Policy is empty, unable to process");
                return;
            }

            // ValidateAndMigrate returns null for a policy it rejects; the previously parsed
            // policy then stays in effect.
            PolicyFilterPolicy_V1 parsedPolicy = PolicyFilterPolicyManagement.GetInstance(Log).ValidateAndMigrate(newPluginPolicy);
            if (parsedPolicy == null)
            {
                Log.Error($"{nameof(ProcessPolicy)}: Failed to validate policy");
                return;
            }

            // Published under the lock so readers never see a partly replaced field.
            lock (syncObject)
            {
                _policyFilterPolicy = parsedPolicy;
            }

            // The inventory plugin receives the raw PluginPolicy, not the parsed form.
            var notification = new InventoryNotification
            {
                type = InventoryNotificationType.PolicyUpdate,
                NotificationPayload = newPluginPolicy
            };
            _notifier?.NotifyInventoryPlugin(notification);
        }
        #endregion

        #region IModifiesPolicy Implementation

        /// <summary>
        /// Register the callback for dynamic policy modifications. 
        /// So the caller would register a callback with which the OnModifyPolicies method can return the new policy file.
        /// This method will be called for a plugin to register itself to return an updated policy in its OnModifyPolicies method.
        /// </summary>
        /// <param name="policyModificationCallback">Callback to return new policy</param>
        public void RegisterForPolicyModifications(Action policyModificationCallback)
        {
            // Only one callback is kept; a later registration replaces the earlier one.
            Log?.Trace("RegisterForPolicyModifications - Plugin is being registered for modifications");
            policyReloadTrigger = policyModificationCallback;
        }

        /// <summary>
        /// This method is called when the policy filter wants to make changes
        /// </summary>
        /// <param name="policies">The current policies</param>
        /// <returns>True if we want to modify the policies otherwise False</returns>
        public bool ModifyPolicies(List<PluginPolicy> policies)
        {
            Log?.Trace("RegisterForPolicyModifications - Plugin is being notified that policy is being updated");
            // Ends up true if any ModifyPolicy call below rewrote a policy; the host can use this
            // to tell whether the list changed.
            bool policiesChanged = false;

            PluginPolicy pluginPolicy = null;

            // Each branch edits up to four target plugins, each in its own try, so one failure
            // does not stop the rest. EnabledWithNoUserControl sets every key shown to false.
            // CompletelyDisabled sets the first plugin's Enabled to true with its other two keys
            // false, the second to false and the last two to true. Enabled sets every key to true.
            // Any other state changes nothing.
            switch (dataCollectionState)
            {
                case DataCollectionState.EnabledWithNoUserControl:
                    try
                    {
                        // Ids are matched case-insensitively; Find returns the first matching
                        // entry or null when the plugin has no policy in the list.
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            // Policies of plugins the agent has not loaded are logged and left
                            // untouched.
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                // The non-short-circuit | makes all three keys get written; with
                                // || the later keys would be skipped once an earlier one changed.
                                policiesChanged = ModifyPolicy(pluginPolicy, "Enabled", false)
                                    | ModifyPolicy(pluginPolicy, "EnableForegroundApp", false)
                                    | ModifyPolicy(pluginPolicy, "EnableProcess", false)
                                    ;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}: Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }

                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                // |= keeps a true from earlier plugins in this branch.
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}: Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{5BAA2148-66DD-4460-BFA3-E6EA38BED598}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}: Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{E1BD7937-B421-43D2-B44A-2275B00BCDEF}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}: Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    break;
                // Same layout as the branch above, but some targets are set to true, as summarised
                // before the switch.
                case DataCollectionState.CompletelyDisabled:
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                // Enabled becomes true while the two finer-grained keys become
                                // false, as set out before the switch.
                                policiesChanged = ModifyPolicy(pluginPolicy, "Enabled", true)
                                    | ModifyPolicy(pluginPolicy, "EnableForegroundApp", false)
                                    | ModifyPolicy(pluginPolicy, "EnableProcess", false)
                                    ;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{5BAA2148-66DD-4460-BFA3-E6EA38BED598}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}: Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{E1BD7937-B421-43D2-B44A-2275B00BCDEF}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    break;
                // Every target key is set to true here.
                case DataCollectionState.Enabled:
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                // The | again makes all three writes happen; the if sets the flag
                                // without clearing a true from earlier.
                                if (ModifyPolicy(pluginPolicy, "Enabled", true)
                                | ModifyPolicy(pluginPolicy, "EnableForegroundApp", true)
                                | ModifyPolicy(pluginPolicy, "EnableProcess", true))
                                {
                                    policiesChanged = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{2d4da0c2-c664-473a-b38a-fca978e9d6ff}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{5BAA2148-66DD-4460-BFA3-E6EA38BED598}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    try
                    {
                        pluginPolicy = policies.Find(r => r.PluginId.Equals("{E1BD7937-B421-43D2-B44A-2275B00BCDEF}", StringComparison.OrdinalIgnoreCase));
                        if (pluginPolicy != null)
                        {
                            if (Agent.FindPluginById(pluginPolicy.PluginId) == null)
                            {
                                Log?.Warning("Failed to find plugin with ID " + pluginPolicy.PluginId);
                            }
                            else
                            {
                                policiesChanged |= ModifyPolicy(pluginPolicy, "Enabled", true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error($"{nameof(ModifyPolicies)}:Failed to filter policies in plugin with ID {pluginPolicy?.PluginId}: {e.Message}");
                        Log?.Trace("ModifyPolicies: Stack Trace: " + e.StackTrace);
                    }
                    break;
            }

            Log?.Trace($"{nameof(RegisterForPolicyModifications)} - Policies modified {policiesChanged}");
            // The host receives the combined result; the plugins' policy strings have already been
            // changed in place.
            return policiesChanged;
        }

        /// <summary>
        /// Modify a policy method helper
        /// </summary>
        /// <param name="pluginPolicy">The policy to modify</param>
        /// <param name="key">The key to modify</param>
        /// <param name="value">The value to modify for that key</param>
        /// <returns>Returns true if the policy has been changed otherwise false</returns>
        private bool ModifyPolicy(PluginPolicy pluginPolicy, string key, bool value)
        {
            // Parses the policy JSON on every call, so calls made one after another on one policy
            // each see the previous call's rewritten string.
            bool policyChanged = false;
            try
            {
                // Malformed JSON throws here and lands in the catch below, returning false with
                // the policy unchanged.
                JObject policy = JObject.Parse(pluginPolicy.Policy);
                // Throws KeyNotFoundException for an id missing from the dictionary, which is
                // caught below before any change is made.
                string pluginName = SaCommonConstants.PluginIdToNameDictionary[pluginPolicy.PluginId];
                // Compares as text, ignoring case. A JSON false prints as "False", and value true
                // prints as "True", so the key is rewritten. A missing key makes policy[key] null
                // and throws, so missing keys are never added.
                if (!policy[key].ToString().Equals(value.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    policy[key] = value;
                    // Stores the edited JSON back into the shared PluginPolicy, so the host's list
                    // sees the change.
                    pluginPolicy.Policy = policy.ToString();
                    policyChanged = true;
                    Log?.Trace($"{nameof(ModifyPolicy)} - Modified {pluginName} ({pluginPolicy.PluginId}) policy '{key}' to '{value}'.");
                }
                else
                {
                    Log?.Trace($"{nameof(ModifyPolicy)} - No policy modification needed. {pluginName} ({pluginPolicy.PluginId}) policy '{key}' is already set to '{value}'.");
                }
            }
            catch (Exception e)
            {
                // The log includes the whole policy text for diagnosis.
                Log?.Error($"{nameof(ModifyPolicy)}: Failed to modify policies for {pluginPolicy?.Policy ?? "Unknown"}: {e.Message}");
                Log?.Trace("ModifyPolicy: Stack Trace: " + e.StackTrace);
            }
            return policyChanged;
        }

        #endregion

        /// <summary>
        /// Save DataCollectionState to file
        /// </summary>
        /// <param name="newValue">DataCollectionState value to write</param>
        private void SaveCollectionStateToDisk(int newValue)
        {
            // Does nothing when the value equals the current state. With state 2 and input 2
            // nothing happens; with input 1 the state, cache and reload callback are all updated.
            if (newValue != (int)dataCollectionState)
            {
                Log?.Trace($"{nameof(SaveCollectionStateToDisk)}: Changing {dataCollectionState} to {newValue}");

                // The field is set before the lock, so ModifyPolicies reads the new state when the
                // reload callback leads the host to call it.
                dataCollectionState = (DataCollectionState)newValue;
                lock (syncObject)
                {
                    // Update and save happen together under the lock, so the saved cache holds
                    // this state.
                    _policyFilterManagerDataUtility.UpdatePluginData((cache) =>
                    {
                        cache.DataCollectionState = (int)dataCollectionState;
                    });
                    _policyFilterManagerDataUtility.SecureSavePluginCache();
                }

                Log?.Trace("OnPluginProcess - Initiating policy reload callback...");
                // A missing callback is logged, but the new state is still kept and saved.
                if (policyReloadTrigger == null)
                {
                    Log?.Error("OnPluginProcess - policyReloadTrigger is null");
                }
                // Runs synchronously on the calling thread, so this method returns only after the
                // host's reload callback has finished.
                policyReloadTrigger?.Invoke();

                Log?.Trace("OnPluginProcess - Policy reload callback has completed");
            }
        }
    }
}
