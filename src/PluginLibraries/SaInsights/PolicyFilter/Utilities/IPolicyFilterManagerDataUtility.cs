using System;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities
{
    /// <summary>
    /// Gives access to the cached data of the PolicyFilterPlugin
    /// </summary>
    public interface IPolicyFilterManagerDataUtility
    {
        /// <summary>
        /// Reads a value from the cached plugin data
        /// </summary>
        /// <param name="reader">Picks the value out of the cache</param>
        /// <returns>The value read</returns>
        T ReadPluginData<T>(Func<PolicyFilterManagerData, T> reader);

        /// <summary>
        /// Changes the cached plugin data
        /// </summary>
        /// <param name="updater">Changes the cache</param>
        void UpdatePluginData(Action<PolicyFilterManagerData> updater);

        /// <summary>
        /// Saves the cached plugin data so that a restarted plugin reads it back
        /// </summary>
        void SecureSavePluginCache();
    }
}
