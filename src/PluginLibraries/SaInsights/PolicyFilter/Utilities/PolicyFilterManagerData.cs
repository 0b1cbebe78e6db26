/*
 * Carries two settable values, a data collection state and a policy iteration counter, as plugin
 * data for the policy filter.
 */
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities
{
    /// <summary>
    /// Represents data for the PolicyFilterPlugin
    /// </summary>
    public sealed class PolicyFilterManagerData : IPolicyReceiverPluginData
    {
        public int DataCollectionState { get; set; }
        public long PolicyIteration { get; set; }
    }
}
