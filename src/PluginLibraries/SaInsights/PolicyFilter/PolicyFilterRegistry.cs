using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.SaInsights.Agent.Plugin.Common;
using Torritix.SaInsights.Agent.Plugin.PolicyFilter.Interfaces;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torritix.SaInsights.Agent.Plugin.PolicyFilter
{
    /// <summary>
    /// This class is responsible to abstract access to the required registry keys which are written by telemetry management.
    /// </summary>
    public class PolicyFilterRegistry : IPolicyFilterRegistry
    {
        /// <summary>
        /// Resolved on every use rather than cached, so later log calls get whatever log the
        /// delegate currently returns; only the first result is checked for null.
        /// </summary>
        private readonly Func<ILog> _logCtx;
        private readonly string _regkey_policyOverride = "PolicyOverride";
        private readonly string _regkey_serviceParamsPath;
        private readonly string _regValue_policyOverrideData = "RegValue";
        private readonly string _regValue_policyOverrideEntropy = "ReValue";
        private readonly IDPAPIManager _dpapiManager;
        private readonly string keyPath;
        private readonly IRegistryManager _registryManager;
        private readonly RegistryMonitor registryMonitor;
        private readonly object _syncObject = new object();
        private ILog _log => _logCtx();
        /// <summary>
        /// Set when the event is raised and cleared only by DeleteTelemetryControlSettings, so no
        /// further events fire until the consumer reads or deletes the current values.
        /// </summary>
        private bool _waitingOnDelete;
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyFilterRegistry" /> class.
        /// </summary>
        public PolicyFilterRegistry(IAgent agent, IRegistryManager registryManager, IDPAPIManager dpapiManager, Func<ILog> logCtx)
        {
            _regkey_serviceParamsPath = agent.RegPathAgentParam;

            if (logCtx == null)
            {
                throw new ArgumentNullException(nameof(logCtx), "The lambda was null.");
            }

            if (logCtx() == null)
            {
                throw new ArgumentException(nameof(logCtx), "The lambda returns null. It must return a valid Log object.");
            }

            _logCtx = logCtx;
            _log?.Info($"Registry service parameters path is {_regkey_serviceParamsPath}");

            _registryManager = registryManager;
            _dpapiManager = dpapiManager;

            // Monitor the policy override key for changes so we can raise an event.
            keyPath = Path.Combine(_regkey_serviceParamsPath, _regkey_policyOverride);

            try
            {
                // Makes sure the key exists before the monitor starts watching it; a failure is
                // only logged and construction still continues.
                if (Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath) == null)
                {
                    _log?.Error($"PolicyFilterRegistry - Unable to create registry keyPath");
                }
                else
                {
                    _log?.Info($"PolicyFilterRegistry - Created registry keyPath");
                }
            }
            catch (Exception e)
            {
                _log?.Error($"PolicyFilterRegistry: Exception: {e.Message}");
                _log?.Trace($"PolicyFilterRegistry: Stack Trace: {e.StackTrace}");
            }

            // A null value name watches the whole key, so a change to either stored value triggers
            // the handler.
            registryMonitor = new RegistryMonitor(
                regRootKeyPath: keyPath,
                monitorKeyValueName: null,
                notifysubscribers: OnRegistryValuesChanged,
                baseKey: null
                );
            registryMonitor.Start(false);
        }

        /// <summary>
        /// Raised whenever the registry changes, either created or had values changed.
        /// </summary>
        public event EventHandler TelemetryControlUpdated;

        /// <summary>
        /// Handles the registry monitor event, raising the TelemetryControlUpdated whenever the registry 
        /// changes are detected.
        /// </summary>
        /// <param name="code">The code.</param>
        private void OnRegistryValuesChanged(RegistryMonitor.NotifyCode code)
        {
            // Only write-time and value changes can carry new settings; every other notify code is
            // ignored.
            if ((code != RegistryMonitor.NotifyCode.LastWriteTimeChanged)
                && (code != RegistryMonitor.NotifyCode.ValueChanged))
            {
                return;
            }

            _log?.Debug($"OnRegistryValuesChanged - Start");
            _log?.Trace($"{nameof(OnRegistryValuesChanged)} - Detected registry event {code}");

            // Returns early so the values are not decrypted again while an earlier event is still
            // waiting for its delete.
            if (_waitingOnDelete)
            {
                _log?.Trace($"OnRegistryValuesChanged - Waiting on delete exiting");
                return;
            }


            int telemetryControlValue = -1;
            // The flag is checked again after the locked read because another thread may have set
            // it in the meantime.
            if (InternalGetTelemetryControlSetting(ref telemetryControlValue) && !_waitingOnDelete)
            {
                _log?.Info($"{nameof(OnRegistryValuesChanged)} - Detected registry event {code} raising event");
                // Set before invoking so that a handler which calls GetTelemetryControlSetting
                // clears it again; setting it after the call would leave events blocked for good.
                _waitingOnDelete = true;
                TelemetryControlUpdated?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _log?.Info($"{nameof(OnRegistryValuesChanged)} - Detected registry event {code} but value is either missing or the values are not compatible, skipping raising the event");
            }

            _log?.Debug($"OnRegistryValuesChanged - Exit");
        }

        /// <summary>
        /// Internals the retrieves the telemetry control settings from the registry.
        /// </summary>
        /// <param name="telemetryIsEnabled">returns the TelemetryControlEnabled value.</param>
        /// <returns>
        ///   <c>true</c> if values were retrieved; otherwise, <c>false</c> to indicate
        ///   the settings have not been set but still need to be tested; for whether the policy
        ///   could be enforced.
        /// </returns>
        private bool InternalGetTelemetryControlSetting(ref int telemetryIsEnabled)
        {
            // Monitor locks are reentrant, which lets GetTelemetryControlSetting call this while
            // it already holds the lock.
            lock (_syncObject)
            {
                bool retVal = true;
                _log?.Debug($"InternalGetTelemetryControlSetting - Start");

                //Retrieve encrypted values
                var entropyBase64String = string.Empty;
                // Both values are fetched even when the first is missing, so every absent value
                // gets logged; the result is true only if both exist.
                if (_registryManager.FetchRegistrySetting(keyPath, _regValue_policyOverrideEntropy, ref entropyBase64String, string.Empty) == false)
                {
                    _log?.Trace($"{nameof(InternalGetTelemetryControlSetting)} -{_regkey_policyOverride} {_regValue_policyOverrideEntropy} does not exist.");
                    retVal = false;
                }

                var dataBase64String = string.Empty;
                if (_registryManager.FetchRegistrySetting(keyPath, _regValue_policyOverrideData, ref dataBase64String, string.Empty) == false)
                {
                    _log?.Trace($"{nameof(InternalGetTelemetryControlSetting)} -{_regkey_policyOverride} {_regValue_policyOverrideData} does not exist.");
                    retVal = false;
                }

                //Fetch values
                if (retVal)
                {
                    using (var entropy = new SecureByteArray(Convert.FromBase64String(entropyBase64String)))
                    using (var encryptedData = new SecureByteArray(Convert.FromBase64String(dataBase64String)))
                    {
                        try
                        {
                            // Decrypts with machine scope. The first four plaintext bytes are read
                            // as an Int32 in machine byte order, so on little-endian hardware 01
                            // 00 00 00 gives 1. Fewer than four bytes throws inside the try and
                            // gives false.
                            byte[] decryptedBytes = _dpapiManager.DecryptDataUsingEntropy(encryptedData, entropy, _log)
                                .ToDecryptedBytes(DataProtectionScope.LocalMachine).Data;
                            telemetryIsEnabled = BitConverter.ToInt32(decryptedBytes, 0);

                            // On success this returns without writing the exit log.
                            return retVal;
                        }
                        catch (Exception exception)
                        {
                            _log?.Error($"InternalGetTelemetryControlSetting: Unable to decrypt data - {exception.Message}");
                            _log?.Trace($"InternalGetTelemetryControlSetting: Stack Trace: {exception.StackTrace}");
                            retVal = false;
                        }
                    }
                }

                _log?.Debug($"{nameof(InternalGetTelemetryControlSetting)} - Exiting retVal = {retVal}");
                return retVal;
            }
        }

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
        public bool GetTelemetryControlSetting(ref int telemetryIsEnabled)
        {
            // The lock is held across both the read and the delete, so no other caller can read
            // the same values between those two steps.
            lock (_syncObject)
            {
                _log?.Debug($"GetTelemetryControlSetting - Start");

                bool retVal = InternalGetTelemetryControlSetting(ref telemetryIsEnabled);

                // Values that are missing or cannot be decrypted stay in the registry; only a
                // successful read removes them.
                if (retVal)
                {
                    //Once retrieved delete
                    DeleteTelemetryControlSettings();
                }

                _log?.Debug($"{nameof(GetTelemetryControlSetting)} - Exiting retVal = {retVal}");

                return retVal;
            }
        }

        /// <summary>
        /// Deletes the underling telemetry control settings.
        /// </summary>
        public void DeleteTelemetryControlSettings()
        {
            lock (_syncObject)
            {
                _log?.Debug($"DeleteTelemetryControlSettings - Start");

                // The monitor is paused so that these deletions do not raise change notifications
                // of their own.
                registryMonitor.Stop();

                // A failed delete is only logged; the monitor is still restarted and the flag
                // still cleared.
                if (_registryManager.DeleteRegistryValue(keyPath, _regValue_policyOverrideEntropy) == false)
                {
                    _log?.Error($"Failed to remove {_regkey_policyOverride} {_regValue_policyOverrideEntropy}!");
                }

                if (_registryManager.DeleteRegistryValue(keyPath, _regValue_policyOverrideData) == false)
                {
                    _log?.Error($"Failed to remove {_regkey_policyOverride} {_regValue_policyOverrideData}!");
                }

                registryMonitor.Start(false);
                // Cleared after the restart, which lets the next change raise the event again.
                _waitingOnDelete = false;
                _log?.Debug($"DeleteTelemetryControlSettings - Exiting");
            }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing; the flag is set even if stopping or disposing the
            // monitor throws.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Errors from shutting down the monitor are logged and not rethrown, so
                    // Dispose never throws for them.
                    try
                    {
                        registryMonitor?.Stop();
                        registryMonitor?.Dispose();
                    }
                    catch (Exception e)
                    {
                        _log?.Error($"Dispose - Error while disposing: {e.Message}");
                        _log?.Trace(e.ToString());
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
