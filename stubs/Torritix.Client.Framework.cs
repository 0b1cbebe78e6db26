// Stand-in for the Torritix.Client.Framework libraries of the agent, which are not to be had here:
// logging, the agent interface, registry access, DPAPI decryption, plugin annotations and agent events.
// Only the members the plugin calls; registry and DPAPI work for real through Microsoft.Win32.Registry and ProtectedData.
using System;
using System.Security.Cryptography;
using Microsoft.Win32;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Security;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Log of a plugin
    /// </summary>
    public interface ILog
    {
        /// <summary>Writes a debug message</summary>
        void Debug(string message);

        /// <summary>Writes a trace message</summary>
        void Trace(string message);

        /// <summary>Writes an information message</summary>
        void Info(string message);

        /// <summary>Writes a warning</summary>
        void Warning(string message);

        /// <summary>Writes an error</summary>
        void Error(string message);
    }

    /// <summary>
    /// Log that writes to the console, each line behind the plugin's prefix
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        private readonly string _prefix;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLog" /> class.
        /// </summary>
        /// <param name="prefix">Prefix of the plugin</param>
        public ConsoleLog(string prefix)
        {
            _prefix = prefix;
        }

        /// <inheritdoc />
        public void Debug(string message) => Write(nameof(Debug), message);

        /// <inheritdoc />
        public void Trace(string message) => Write(nameof(Trace), message);

        /// <inheritdoc />
        public void Info(string message) => Write(nameof(Info), message);

        /// <inheritdoc />
        public void Warning(string message) => Write(nameof(Warning), message);

        /// <inheritdoc />
        public void Error(string message) => Write(nameof(Error), message);

        private void Write(string level, string message)
        {
            Console.WriteLine($"[{_prefix}] {level}: {message}");
        }
    }

    /// <summary>
    /// Reads and deletes values under HKEY_LOCAL_MACHINE
    /// </summary>
    public class RegistryManager : Interfaces.IRegistryManager
    {
        private readonly Func<ILog> _logCtx;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryManager" /> class.
        /// </summary>
        /// <param name="logCtx">Gives the log to write to</param>
        public RegistryManager(Func<ILog> logCtx)
        {
            _logCtx = logCtx;
        }

        /// <inheritdoc />
        public bool FetchRegistrySetting(string keyPath, string valueName, ref string value, string defaultValue)
        {
            value = defaultValue;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    object data = key?.GetValue(valueName);
                    if (data == null)
                    {
                        return false;
                    }
                    value = data.ToString();
                    return true;
                }
            }
            catch (Exception e)
            {
                _logCtx()?.Error($"FetchRegistrySetting: Unable to read {keyPath} {valueName}: {e.Message}");
                return false;
            }
        }

        /// <inheritdoc />
        public bool DeleteRegistryValue(string keyPath, string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                {
                    if (key?.GetValue(valueName) == null)
                    {
                        return false;
                    }
                    key.DeleteValue(valueName);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logCtx()?.Error($"DeleteRegistryValue: Unable to delete {keyPath} {valueName}: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Decrypts data protected with DPAPI
    /// </summary>
    public class DPAPIManager : Interfaces.IDPAPIManager
    {
        /// <inheritdoc />
        public DPAPIProtectedData DecryptDataUsingEntropy(SecureByteArray data, SecureByteArray entropy, ILog log)
        {
            return new DPAPIProtectedData(data, entropy, log);
        }
    }
}

namespace Torritix.Client.Framework.Security
{
    /// <summary>
    /// Byte array whose content is cleared on Dispose
    /// </summary>
    public sealed class SecureByteArray : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureByteArray" /> class.
        /// </summary>
        /// <param name="data">The bytes to hold</param>
        public SecureByteArray(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// The bytes held
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Clears the bytes held
        /// </summary>
        public void Dispose()
        {
            Array.Clear(Data, 0, Data.Length);
        }
    }

    /// <summary>
    /// Data protected with DPAPI and an entropy, waiting to be decrypted
    /// </summary>
    public sealed class DPAPIProtectedData
    {
        private readonly SecureByteArray _data;
        private readonly SecureByteArray _entropy;
        private readonly Common.ILog _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="DPAPIProtectedData" /> class.
        /// </summary>
        public DPAPIProtectedData(SecureByteArray data, SecureByteArray entropy, Common.ILog log)
        {
            _data = data;
            _entropy = entropy;
            _log = log;
        }

        /// <summary>
        /// Decrypts the data
        /// </summary>
        /// <param name="scope">The scope the data was protected in</param>
        /// <returns>The decrypted bytes</returns>
        public SecureByteArray ToDecryptedBytes(DataProtectionScope scope)
        {
            _log?.Trace($"{nameof(ToDecryptedBytes)}: Decrypting {_data.Data.Length} bytes in scope {scope}");
            return new SecureByteArray(ProtectedData.Unprotect(_data.Data, _entropy.Data, scope));
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that loads the plugins
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Registry path of the agent's parameters under HKEY_LOCAL_MACHINE
        /// </summary>
        string RegPathAgentParam { get; }

        /// <summary>
        /// Folder where the plugins keep their cache
        /// </summary>
        string PluginDataPath { get; }

        /// <summary>
        /// Registers a handler for an agent event
        /// </summary>
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);

        /// <summary>
        /// Unregisters a handler for an agent event
        /// </summary>
        void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);

        /// <summary>
        /// Finds a loaded plugin by its id
        /// </summary>
        /// <returns>The plugin, or null when the agent does not have it</returns>
        object FindPluginById(string pluginId);

        /// <summary>
        /// Tells the agent that a plugin's state has changed
        /// </summary>
        void NotifyPluginStateChanged();
    }

    /// <summary>
    /// Reads and deletes registry values
    /// </summary>
    public interface IRegistryManager
    {
        /// <summary>
        /// Reads a registry value as a string
        /// </summary>
        /// <returns>True when the value was there</returns>
        bool FetchRegistrySetting(string keyPath, string valueName, ref string value, string defaultValue);

        /// <summary>
        /// Deletes a registry value
        /// </summary>
        /// <returns>True when the value was there and is deleted</returns>
        bool DeleteRegistryValue(string keyPath, string valueName);
    }

    /// <summary>
    /// Decrypts data protected with DPAPI
    /// </summary>
    public interface IDPAPIManager
    {
        /// <summary>
        /// Prepares the decryption of data protected with an entropy
        /// </summary>
        DPAPIProtectedData DecryptDataUsingEntropy(SecureByteArray data, SecureByteArray entropy, Common.ILog log);
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    /// <summary>
    /// Arguments of an agent event
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
    }

    /// <summary>
    /// Power status changes
    /// </summary>
    public enum PowerBroadcastStatusChange
    {
        /// <summary>The computer is about to suspend</summary>
        Suspend = 4,

        /// <summary>The computer has resumed</summary>
        ResumeAutomatic = 18
    }

    /// <summary>
    /// Arguments of the agent's power event
    /// </summary>
    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        /// <summary>
        /// The power status change
        /// </summary>
        public PowerBroadcastStatusChange Status { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Names a class as an agent plugin
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PluginAttribute" /> class.
        /// </summary>
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>Id of the plugin</summary>
        public string Id { get; }

        /// <summary>Name of the plugin</summary>
        public string Name { get; }

        /// <summary>Version of the plugin</summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Names a plugin that a plugin requires
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        /// <summary>Id of the required plugin</summary>
        public string Id { get; set; }

        /// <summary>Version of the required plugin</summary>
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    /// <summary>
    /// Argument checks
    /// </summary>
    public static class ValidationUtils
    {
        /// <summary>
        /// Throws ArgumentNullException when the argument is null
        /// </summary>
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
