using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.SaInsights.Agent.Plugin.Common;
using Torritix.SaInsights.Agent.Plugin.Common.Enums;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Example
{
    /// <summary>
    /// Plays the agent's part for the Policy Filter plugin: PolicyFilterExample policies.json [override value]
    /// </summary>
    public static class Program
    {
        private const string PowerEventId = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
        private const string RegPathAgentParam = @"SOFTWARE\Torritix\SaInsights\Agent\Parameters";
        /// <summary>
        /// Upper limit for waiting on a policy reload after the override is written: 10 seconds.
        /// </summary>
        private const int WaitInMilliseconds = 10000;

        /// <summary>
        /// Loads the plugin, hands it its policy, starts it, hands out the other plugins' policies, writes the override if one is given,
        /// raises a power suspend and stops the plugin
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: PolicyFilterExample policies.json [override value: 0 Enabled, 1 EnabledWithNoUserControl, 2 CompletelyDisabled]");
                // Exit code 2 means the policy file argument is missing; a completed run returns
                // 0.
                return 2;
            }

            List<PluginPolicy> policies = JsonConvert.DeserializeObject<List<PluginPolicy>>(File.ReadAllText(args[0]));
            var agent = new StandInAgent(RegPathAgentParam, Path.Combine(Path.GetTempPath(), "PolicyFilterExample"));
            foreach (PluginPolicy policy in policies)
            {
                // Each policy's plugin id gets a placeholder object; a repeated id just overwrites
                // the earlier entry.
                agent.Plugins[policy.PluginId] = new object();
            }
            // Replaces any placeholder under the inventory id with a receiver that prints the
            // notifications it gets.
            agent.Plugins[PluginLookup.SaInventory.Guid] = new InventoryPlugin();

            var plugin = new PolicyFilterPlugin(agent);
            var reloaded = new AutoResetEvent(false);
            // Registered before Start and before the override write, so a reload triggered by
            // either one reaches the callback and sets the event.
            plugin.RegisterForPolicyModifications(() =>
            {
                HandOutPolicies(plugin, policies);
                reloaded.Set();
            });
            // Matches ids case-insensitively and takes the first match; with no match the filter
            // is started without its own policy.
            PluginPolicy ownPolicy = policies.Find(r => r.PluginId.Equals(PluginLookup.SaPolicyFilter.Guid, StringComparison.OrdinalIgnoreCase));
            if (ownPolicy != null)
            {
                Console.WriteLine($"IsValid: {plugin.IsValid(ownPolicy)}");
                plugin.OnSetPolicies(ownPolicy, false);
            }
            plugin.Start();
            PrintInfo(plugin);

            HandOutPolicies(plugin, policies);

            if (args.Length > 1)
            {
                // int.Parse throws on a non-numeric argument, so the run stops before anything is
                // written.
                int value = int.Parse(args[1]);
                // Clears any signal left by reloads during startup, so only a reload after this
                // write counts.
                reloaded.Reset();
                WriteOverride(RegPathAgentParam, value);
                // WaitOne returns false once the 10-second limit passes with no reload.
                Console.WriteLine(reloaded.WaitOne(WaitInMilliseconds)
                    ? $"Policy reload: data collection state is now {(DataCollectionState)value}"
                    : "Policy reload: none (the state was already that, or the policy ignores the override)");
            }

            agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.Suspend });
            plugin.Stop();
            PrintInfo(plugin);
            return 0;
        }

        /// <summary>
        /// Writes the telemetry-control override as telemetry management does
        /// </summary>
        public static void WriteOverride(string regPathAgentParam, int value)
        {
            // Random 16-byte entropy is stored next to the ciphertext as ReValue, so a reader can
            // pass it back to ProtectedData.Unprotect.
            byte[] entropy = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(entropy);
            }
            // LocalMachine scope lets any account on this machine unprotect the data. The input is
            // the int's 4 bytes, for example 01 00 00 00 for 1 on little-endian hardware.
            byte[] data = ProtectedData.Protect(BitConverter.GetBytes(value), entropy, DataProtectionScope.LocalMachine);
            // CreateSubKey opens the key or creates it, and it needs write access to HKLM.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Path.Combine(regPathAgentParam, "PolicyOverride")))
            {
                key.SetValue("RegValue", Convert.ToBase64String(data));
                key.SetValue("ReValue", Convert.ToBase64String(entropy));
            }
        }

        private static void HandOutPolicies(PolicyFilterPlugin plugin, List<PluginPolicy> policies)
        {
            Console.WriteLine($"ModifyPolicies: changed = {plugin.ModifyPolicies(policies)}");
            foreach (PluginPolicy policy in policies)
            {
                // JObject.Parse throws if a policy body is not a JSON object; the output is
                // reformatted onto one line.
                Console.WriteLine($"  {policy.PluginId}: {JObject.Parse(policy.Policy).ToString(Formatting.None)}");
            }
        }

        private static void PrintInfo(PolicyFilterPlugin plugin)
        {
            AgentPluginInfo info = plugin.GetAgentPluginInfo();
            Console.WriteLine($"Plugin: {info.PluginName} {info.PluginGuid}, version {info.PluginVersion}, API {info.PluginApiVersion}, state {info.PluginState}");
            Console.WriteLine($"  {info.PluginDescription}");
        }

        private sealed class InventoryPlugin : IReceivesInventoryNotification
        {
            public void OnInventoryNotification(string senderPluginId, InventoryNotification notification)
            {
                // The payload is null when it is not a PluginPolicy, so both fields then print
                // empty.
                var policy = notification.NotificationPayload as PluginPolicy;
                Console.WriteLine($"Inventory plugin: {notification.type} from {senderPluginId}, iteration {policy?.PolicyIteration}: {policy?.Policy}");
            }
        }
    }
}
