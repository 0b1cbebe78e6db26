using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities
{
    public class PolicyFilterManagerDataUtility : BasePluginDataUtility<PolicyFilterManagerData>, IPolicyFilterManagerDataUtility
    {
        public PolicyFilterManagerDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log) { }
        protected override string PluginCacheIdentifier => "Policy Filter Plugin";
    }

}
