using Torritix.SaInsights.Agent.Plugin.PolicyFilter.Interfaces;
using System;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter
{
    /// <summary>
    /// This interface is responsible to abstract access to the required registry keys which are written by telemetry management.
    /// </summary>
    public interface IPolicyFilterRegistry : INotifiesTelemetryControlUpdate, IDisposable
    {
        /// <summary>
        /// Gets the Telemetry Control setting from the registry. Once retrieved it will delete the
        /// originating registry settings from disk and raise the TelemetryControlUpdated event.
        /// </summary>
        /// <param name="telemetryIsEnabled">returns the TelemetryControlEnabled value.</param>
        /// <returns>
        ///   <c>true</c> if values were retrieved; otherwise, <c>false</c> to indicate
        ///   the settings have not been set but still need to be tested; for whether the policy
        ///   could be enforced.
        /// </returns>
        bool GetTelemetryControlSetting(ref int telemetryIsEnabled);

        /// <summary>
        /// Deletes the underling telemetry control settings.
        /// </summary>
        void DeleteTelemetryControlSettings();
    }
}
