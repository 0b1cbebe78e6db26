using System;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter.Interfaces
{
    /// <summary>
    /// Implements the contract for NotifiesTelemetryControlUpdate
    /// </summary>
    public interface INotifiesTelemetryControlUpdate
    {
        /// <summary>
        /// Occurs when [telemetry control updated].
        /// </summary>
        event EventHandler TelemetryControlUpdated;
    }
}
