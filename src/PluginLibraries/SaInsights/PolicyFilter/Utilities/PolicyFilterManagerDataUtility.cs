/*
 * Binds the shared base plugin data utility to PolicyFilterManagerData and supplies the identifier
 * string it returns for this plugin's cache.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities
{
    public class PolicyFilterManagerDataUtility : BasePluginDataUtility<PolicyFilterManagerData>, IPolicyFilterManagerDataUtility
    {
        /// <summary>
        /// Adds no state of its own; the agent and log go straight to the base.
        /// </summary>
        public PolicyFilterManagerDataUtility(IAgent agent, ILog log) : base(agent, log) { }
        protected override string PluginCacheIdentifier => "Policy Filter Plugin";
    }

}
