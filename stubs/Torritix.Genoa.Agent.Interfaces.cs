// Stand-in for the Torritix.Genoa.Agent.Interfaces library of the agent, which is not to be had here:
// the policy contracts between the agent and its plugins, and the plugin info the agent shows.
using System;
using System.Collections.Generic;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Interfaces
{
    /// <summary>
    /// A plugin that receives its policy from the agent
    /// </summary>
    public interface IReceivesPolicy
    {
        /// <summary>
        /// Hands the plugin its policy
        /// </summary>
        void OnSetPolicies(object newPolicies, bool forceApply);

        /// <summary>
        /// Tells whether a policy is valid for the plugin
        /// </summary>
        bool IsValid(PluginPolicy rawPolicy);
    }

    /// <summary>
    /// A plugin that rewrites other plugins' policies
    /// </summary>
    public interface IModifiesPolicy
    {
        /// <summary>
        /// Registers the callback the plugin calls when the policies are to be reloaded
        /// </summary>
        void RegisterForPolicyModifications(Action policyModificationCallback);

        /// <summary>
        /// Rewrites the policies
        /// </summary>
        /// <returns>True when a policy changed</returns>
        bool ModifyPolicies(List<PluginPolicy> policies);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    /// <summary>
    /// The policy of one plugin
    /// </summary>
    public class PluginPolicy
    {
        /// <summary>Id of the plugin the policy is for</summary>
        public string PluginId { get; set; }

        /// <summary>The policy as JSON</summary>
        public string Policy { get; set; }

        /// <summary>Version of the policy</summary>
        public string PolicyVersion { get; set; }

        /// <summary>Iteration of the policy, higher is newer</summary>
        public long PolicyIteration { get; set; }
    }

    /// <summary>
    /// State and configuration of a plugin
    /// </summary>
    public class AgentPluginInfo
    {
        /// <summary>Name of the plugin</summary>
        public string PluginName { get; set; }

        /// <summary>Id of the plugin</summary>
        public string PluginGuid { get; set; }

        /// <summary>File version of the plugin</summary>
        public string PluginVersion { get; set; }

        /// <summary>Description of the plugin</summary>
        public string PluginDescription { get; set; }

        /// <summary>API version of the plugin</summary>
        public string PluginApiVersion { get; set; }

        /// <summary>State of the plugin</summary>
        public string PluginState { get; set; }

        /// <summary>Whether the plugin is enabled</summary>
        public bool PluginEnabled { get; set; }

        /// <summary>Whether the plugin enforces its policies</summary>
        public bool PoliciesEnforced { get; set; }
    }
}
