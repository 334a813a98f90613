using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.ClientCoreExtensions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// The PowerManagementCollector plugin
/// </summary>
[DtpPlugin(Id, Name, Description)]
[PluginRequires(Id = "{b06f1a67-adc4-44e2-9cb8-d178e3d5f0c5}", Version = "2.2.2.7456")]
public partial class PowerManagementCollector : BaseCollectorPlugin
{
    #region Constants and Variables

    /// <summary>
    /// PowerManagementCollector ID.
    /// </summary>
    private const string Id = "{c1d25bf9-0311-47eb-a7eb-9e52fd408528}";

    /// <summary>
    /// PowerManagementCollector Name - hr supported power source/power source change event .
    /// </summary>
    private const string Name = "Power Management Collector Plugin";

    /// <summary>
    /// Description for log and debug.
    /// </summary>
    private const string Description = "Collect the information of power management";

    /// <summary>
    /// Log File ID.
    /// </summary>
    private const string LogId = "PwMgmt";

    /// <summary>
    /// The message to be recorded by the plugin launcher when error happens.
    /// </summary>
    internal const string ErrorMessage = "Failure during the collection of Power Management information";

    private ISystemNotificationSupport? _sns;

    /// <summary>
    /// The retriever of power plans.
    /// </summary>
    private IPowerPlanRetriever? _retriever;

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="PowerManagementCollector"/> class.
    /// </summary>
    public PowerManagementCollector(IAgent agent)
        : base(LogId)
    {
        _agent = agent;
    }

    /// <summary>
    /// On start of Plugin.
    /// </summary>
    public override void OnStart()
    {
        // Traces entry and exit for the whole start sequence.
        using var l = DebugEx.TraceEntryAndExit();

        // continue the started actions of base class
        base.OnStart();

        // We have not found any supported ISystemNotificationSupport?
        // get it from PluginManager
        _sns = _agent.PluginManager.FindPlugin<ISystemNotificationSupport>();

        // We look up PluginManager to get plugin which supports ISystemNotificationSupport.
        // In case no such plugin supports, let's log an error.
        // Note:
        // it's allowed, though not expected.
        if (_sns is null)
        {
            _log.Error($"the plugin which supports {nameof(ISystemNotificationSupport)} is not found");
        }

        // Power plans do not use _sns, so they work even when the notification plugin is missing.
        OnStart_PowerPlan();
        OnStart_AdapterPlug();
        OnStart_SuspendResume();
        OnStart_EppPower();
    }

    /// <summary>
    /// On stop of Plugin.
    /// </summary>
    public override void OnStop()
    {
        using var l = DebugEx.TraceEntryAndExit();

        // Stops the listeners in reverse order of start. Nothing here stops the power plan
        // retriever.
        OnStop_EppPower();
        OnStop_SuspendResume();
        OnStop_AdapterPlug();

        base.OnStop();
    }

    /// <summary>
    /// Create a retriever or process it with WMI provider.
    /// </summary>
    private void OnStart_PowerPlan()
    {
        _retriever = new PowerPlanRetriever(_log);
    }

    /// <summary>
    /// get data for Power Plan features.
    /// </summary>
    /// <param name="itemId">item id.</param>
    /// <param name="cancellationToken">cancellation token.</param>
    /// <returns>PowerPlan data.</returns>
    [CollectionMethod]
    private List<CollectionDatatypeItem<PowerPlan>> CollectPowerPlanData(
        ItemId itemId,
        CancellationToken cancellationToken)
    {
        // _retriever is assigned in OnStart, so collecting before OnStart would throw
        // NullReferenceException.
        var plans = _retriever!.GetAllPlans();

        if (plans is null)
        {
            return [];
        }

        // All and Any give every plan; a specific id is matched against the instance ids below.
        if (!itemId.IsSpecific)
        {
            return
                plans.Select(
                p => new CollectionDatatypeItem<PowerPlan>(
                    p.Plan,
                    new ItemId(p.InstanceId),
                    p.CollectionTime)).ToList();
        }

        // Looking for a specific instance
        var result = plans.Where(p => string.Equals(p.InstanceId, itemId.ToString(), StringComparison.OrdinalIgnoreCase))
            .Select(
                p => new CollectionDatatypeItem<PowerPlan>(
                    p.Plan,
                    new ItemId(p.InstanceId),
                    p.CollectionTime)).ToList();
        // An unknown specific id throws; all other collectors here report an empty cache as an
        // empty list.
        if (result.Count == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemId), $"This itemId {itemId} does not exist");
        }

        return result;
    }
}
