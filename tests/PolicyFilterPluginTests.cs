/*
 * Tests drive PolicyFilterPlugin through Start, Stop, OnSetPolicies and ModifyPolicies against an
 * agent whose registry root and plugin data folder are unique to each test instance, and Dispose
 * removes both. The test class registers itself as the inventory plugin, so the inventory
 * notifications the plugin sends collect in _notifications. PolicyFilterManagerDataUtility seeds a
 * cached DataCollectionState before a plugin is built and reads back what the plugin saved.
 * Overrides are written under the PolicyOverride subkey, and _reloaded, set by the plugin's
 * policy-modification callback, shows whether the plugin acted on one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.SaInsights.Agent.Plugin.Common;
using Torritix.SaInsights.Agent.Plugin.PolicyFilter;
using Torritix.SaInsights.Agent.Plugin.PolicyFilter.Example;
using Torritix.SaInsights.Agent.Plugin.PolicyFilter.Utilities;
using Xunit;

public sealed class PolicyFilterPluginTests : IDisposable, IReceivesInventoryNotification
{
    private const string AppUsageId = "{CD70168F-C81B-4714-9F78-A5E8D0A59D5D}";
    private const string FeedbackId = "{2D4DA0C2-C664-473A-B38A-FCA978E9D6FF}";
    private const string NotificationId = "{5BAA2148-66DD-4460-BFA3-E6EA38BED598}";
    private const string UserControlId = "{E1BD7937-B421-43D2-B44A-2275B00BCDEF}";
    private const string PowerEventId = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
    /// <summary>
    /// Format "N" gives 32 hex digits with no braces or hyphens. xUnit builds a new instance for
    /// each test, so every test gets its own key.
    /// </summary>
    private readonly string _regPath = @"SOFTWARE\TorritixTests\" + Guid.NewGuid().ToString("N");
    private readonly StandInAgent _agent;
    /// <summary>
    /// Filled in arrival order by OnInventoryNotification, and the payload sequence assertion
    /// depends on that order.
    /// </summary>
    private readonly List<InventoryNotification> _notifications = new List<InventoryNotification>();
    /// <summary>
    /// It is never reset, so once set it stays signalled: WaitOne(0) later reports whether any
    /// reload happened since construction.
    /// </summary>
    private readonly ManualResetEvent _reloaded = new ManualResetEvent(false);

    public PolicyFilterPluginTests()
    {
        _agent = new StandInAgent(_regPath, Path.Combine(Path.GetTempPath(), "PolicyFilterTests", Guid.NewGuid().ToString("N")));
        _agent.Plugins[PluginLookup.SaInventory.Guid] = this;
        // Plain objects are enough to make these plugins present. One test removes an id to show
        // what happens when a plugin is absent. The power event id is never added.
        foreach (string id in new[] { AppUsageId, FeedbackId, NotificationId, UserControlId })
        {
            _agent.Plugins[id] = new object();
        }
    }

    void IReceivesInventoryNotification.OnInventoryNotification(string senderPluginId, InventoryNotification notification)
    {
        _notifications.Add(notification);
    }

    public void Dispose()
    {
        // Passing false means no exception is thrown when a test never created the key.
        Registry.LocalMachine.DeleteSubKeyTree(_regPath, false);
        if (Directory.Exists(_agent.PluginDataPath))
        {
            Directory.Delete(_agent.PluginDataPath, true);
        }
    }

    private PolicyFilterPlugin NewPlugin()
    {
        var plugin = new PolicyFilterPlugin(_agent);
        plugin.RegisterForPolicyModifications(() => _reloaded.Set());
        return plugin;
    }

    /// <summary>
    /// Each call builds a new utility instead of sharing one across steps.
    /// </summary>
    private PolicyFilterManagerDataUtility Cache() => new PolicyFilterManagerDataUtility(_agent, new ConsoleLog("TEST"));

    private void SaveCachedState(int state)
    {
        PolicyFilterManagerDataUtility cache = Cache();
        // The state only lasts past this utility because the cache is saved next, and a plugin
        // built afterwards starts from it.
        cache.UpdatePluginData(data => data.DataCollectionState = state);
        cache.SecureSavePluginCache();
    }

    private static PluginPolicy Policy(string id, string json, long iteration = 1) =>
        new PluginPolicy { PluginId = id, Policy = json, PolicyVersion = "1.0", PolicyIteration = iteration };

    /// <summary>
    /// Returns null when either the subkey or the value is missing. The tests read null as the
    /// plugin having removed that override value.
    /// </summary>
    private object OverrideValue(string name) => Registry.LocalMachine.OpenSubKey(Path.Combine(_regPath, "PolicyOverride"))?.GetValue(name);

    [Fact]
    public void StartReportsActiveAndStopReportsStopped()
    {
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        AgentPluginInfo info = plugin.GetAgentPluginInfo();
        Assert.Equal("Active", info.PluginState);
        // The description must mention the data collection state.
        Assert.Equal("1.0.0.0", info.PluginVersion);
        Assert.Contains("data collection state", info.PluginDescription);

        plugin.Stop();
        Assert.Equal("Stopped", plugin.GetAgentPluginInfo().PluginState);
    }

    [Fact]
    public void NewerPolicyIsCachedAndReachesInventoryInvalidOrOlderDoNot()
    {
        PluginPolicy newer = Policy(PluginLookup.SaPolicyFilter.Guid, "{ \"IgnoreRegistryOverride\": false }", 5);
        // This JSON is cut off after the colon, so only this policy fails IsValid.
        PluginPolicy invalid = Policy(PluginLookup.SaPolicyFilter.Guid, "{ \"IgnoreRegistryOverride\": ", 4);
        PluginPolicy older = Policy(PluginLookup.SaPolicyFilter.Guid, "{}", 3);
        foreach (PluginPolicy policy in new[] { newer, invalid, older })
        {
            // A plugin for each policy, as after a restart of the agent: its first process runs before Start returns.
            PolicyFilterPlugin plugin = NewPlugin();
            Assert.Equal(policy != invalid, plugin.IsValid(policy));
            plugin.OnSetPolicies(policy, false);
            plugin.Start();
            plugin.Stop();
        }

        // The truncated policy (iteration 4) is absent. The expected payloads are the iteration 5
        // policy, then the iteration 3 policy, in that order.
        Assert.Equal(new object[] { newer, older }, _notifications.Select(n => n.NotificationPayload));
        Assert.All(_notifications, n => Assert.Equal(InventoryNotificationType.PolicyUpdate, n.type));
        // The cache keeps iteration 5 even though iteration 3 came later.
        Assert.Equal(5, Cache().ReadPluginData(data => data.PolicyIteration));
    }

    [Fact]
    public void OverrideInRegistrySetsStateKeptAcrossRestart()
    {
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        // The override is written while the plugin runs. The plugin picks it up within 10 seconds
        // and deletes both values after applying it.
        Program.WriteOverride(_regPath, 2);
        Assert.True(_reloaded.WaitOne(10000));
        Assert.Null(OverrideValue("RegValue"));
        Assert.Null(OverrideValue("ReValue"));
        plugin.Stop();

        plugin = NewPlugin();
        plugin.Start();
        // The state of 2 survives the restart. Input Enabled false with collection true comes back
        // as Enabled true with collection false, the same as the state 2 row of the theory.
        PluginPolicy appUsage = Policy(AppUsageId, "{ \"Enabled\": false, \"EnableForegroundApp\": true, \"EnableProcess\": true }");
        plugin.ModifyPolicies(new List<PluginPolicy> { appUsage });
        plugin.Stop();
        // JToken.EqualityComparer compares structure, so key order and whitespace do not matter.
        Assert.Equal(JObject.Parse("{ \"Enabled\": true, \"EnableForegroundApp\": false, \"EnableProcess\": false }"), JObject.Parse(appUsage.Policy), JToken.EqualityComparer);
    }

    [Fact]
    public void OverrideThatDoesNotDecryptOrIsIgnoredByPolicyLeavesDefaultState()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Path.Combine(_regPath, "PolicyOverride")))
        {
            // Four arbitrary bytes that the plugin cannot use as an override. It neither reloads
            // nor deletes them.
            key.SetValue("RegValue", Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }));
            key.SetValue("ReValue", Convert.ToBase64String(new byte[] { 5, 6, 7, 8 }));
        }
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        plugin.Stop();
        // A zero timeout checks the event without blocking.
        Assert.False(_reloaded.WaitOne(0));
        Assert.NotNull(OverrideValue("RegValue"));

        SaveCachedState(2);
        Program.WriteOverride(_regPath, 1);
        plugin = NewPlugin();
        // The ignore flag is passed in before Start.
        plugin.OnSetPolicies(Policy(PluginLookup.SaPolicyFilter.Guid, "{ \"IgnoreRegistryOverride\": true }"), false);
        plugin.Start();
        plugin.Stop();
        Assert.True(_reloaded.WaitOne(0));
        Assert.Null(OverrideValue("RegValue"));
        Assert.Null(OverrideValue("ReValue"));
        // With cached state 2, override 1 and the ignore flag, both override values are removed
        // and the state ends as 0.
        Assert.Equal(0, Cache().ReadPluginData(data => data.DataCollectionState));
    }

    [Theory]
    [InlineData(0, true, true, true, true)]
    [InlineData(1, false, false, false, false)]
    [InlineData(2, true, false, true, false)]
    public void ModifyPoliciesSetsTheFourPluginsByState(int state, bool appUsageEnabled, bool appUsageCollects, bool notificationAndUserControlEnabled, bool feedbackEnabled)
    {
        SaveCachedState(state);
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        var policies = new List<PluginPolicy>
        {
            Policy(AppUsageId, $"{{ \"Enabled\": {Json(!appUsageEnabled)}, \"EnableForegroundApp\": {Json(!appUsageCollects)}, \"EnableProcess\": {Json(!appUsageCollects)} }}"),
            Policy(FeedbackId, $"{{ \"Enabled\": {Json(!feedbackEnabled)} }}"),
            Policy(NotificationId, $"{{ \"Enabled\": {Json(!notificationAndUserControlEnabled)} }}"),
            Policy(UserControlId, $"{{ \"Enabled\": {Json(!notificationAndUserControlEnabled)} }}")
        };

        // The first call changes the policies and returns true. The same, already rewritten list
        // returns false the second time.
        Assert.True(plugin.ModifyPolicies(policies));
        Assert.False(plugin.ModifyPolicies(policies));
        plugin.Stop();

        JObject[] modified = policies.Select(p => JObject.Parse(p.Policy)).ToArray();
        Assert.Equal(new[] { appUsageEnabled, appUsageCollects, appUsageCollects }, new[] { "Enabled", "EnableForegroundApp", "EnableProcess" }.Select(key => (bool)modified[0][key]));
        // Skip(1) gives feedback, notification and user control, in list order.
        Assert.Equal(new[] { feedbackEnabled, notificationAndUserControlEnabled, notificationAndUserControlEnabled }, modified.Skip(1).Select(policy => (bool)policy["Enabled"]));
    }

    [Fact]
    public void ModifyPoliciesKeepsPolicyOfPluginTheAgentDoesNotHave()
    {
        _agent.Plugins.Remove(UserControlId);
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        PluginPolicy userControl = Policy(UserControlId, "{ \"Enabled\": false }");
        // No plugin under this id means no change and a false result.
        Assert.False(plugin.ModifyPolicies(new List<PluginPolicy> { userControl }));
        plugin.Stop();
        // An exact string match shows the policy text was not even reformatted.
        Assert.Equal("{ \"Enabled\": false }", userControl.Policy);
    }

    [Fact]
    public void PowerSuspendSavesCacheWhileRunning()
    {
        SaveCachedState(2);
        string cacheFile = Path.Combine(_agent.PluginDataPath, "Policy Filter Plugin.json");
        PolicyFilterPlugin plugin = NewPlugin();
        plugin.Start();
        // Deleting the file first means it can only exist afterwards if the event wrote it.
        File.Delete(cacheFile);
        _agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.Suspend });
        Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(cacheFile))["DataCollectionState"]);

        File.Delete(cacheFile);
        _agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.ResumeAutomatic });
        // Resuming does not write the cache.
        Assert.False(File.Exists(cacheFile));

        plugin.Stop();
        File.Delete(cacheFile);
        _agent.RaiseEvent(PowerEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.Suspend });
        // After Stop, a Suspend event no longer saves the cache.
        Assert.False(File.Exists(cacheFile));
    }

    /// <summary>
    /// bool.ToString gives "True" and "False", which JSON does not accept.
    /// </summary>
    private static string Json(bool value) => value ? "true" : "false";
}
