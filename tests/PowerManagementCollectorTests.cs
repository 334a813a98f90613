using System;
using System.Linq;
using System.Text;
using System.Threading;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Exceptions;
using Xunit;
using EffectivePowerModeNotification = Torritix.TechHub.Plugins.SystemNotification.Events.EffectivePowerModeEvent;
using static Torritix.TechHub.Plugins.SystemNotification.Events.AcDcPowerSourceEvent;

namespace Torritix.TechHub.Plugins.Tests;

public class PowerManagementCollectorTests
{
    /// <summary>
    /// These are the InstanceID values in the WMI data, and they become the item ids of the
    /// collected plans.
    /// </summary>
    private const string Balanced = @"Microsoft:PowerPlan\{381b4222-f694-41f0-9685-ff5bb260df2e}";

    private const string PowerSaver = @"Microsoft:PowerPlan\{a1841308-3541-4fab-bc81-f71556f20b4a}";

    public PowerManagementCollectorTests()
    {
        // With $$, single braces stay JSON and {{…}} interpolates. Quote escapes the backslashes
        // in the ids, and the key decodes to root\cimv2\power, the retriever's namespace.
        Host.SetFile("WMI_DATA", Encoding.UTF8.GetBytes($$"""
            { "root\\cimv2\\power": { "Win32_PowerPlan": [
                { "InstanceID": {{Quote(Balanced)}}, "ElementName": "Balanced", "IsActive": true },
                { "InstanceID": {{Quote(PowerSaver)}}, "ElementName": "Power saver", "IsActive": false } ] } }
            """));
    }

    [Fact]
    public void PowerPlansAreCollectedFromWmi()
    {
        using var host = new Host();

        var plans = host.Collect<PowerPlan>();

        // The plans come in file order. Asking with ItemId.Any gives the same items as asking for
        // all instances.
        Assert.Equal([(Balanced, "Balanced", true), (PowerSaver, "Power saver", false)], plans.Select(p => (p.ItemId.ToString(), p.Value.Name, p.Value.IsActive)));
        Assert.Equal(plans.Select(p => p.ItemId), host.Collect<PowerPlan>(ItemId.Any).Select(p => p.ItemId));
    }

    [Fact]
    public void PowerPlanIsFoundByItsIdInAnyCaseAndAnUnknownIdThrows()
    {
        using var host = new Host();

        // An upper-cased id still finds the plan, and the returned item keeps the casing that WMI
        // gave.
        var plan = Assert.Single(host.Collect<PowerPlan>(new ItemId(PowerSaver.ToUpperInvariant())));
        Assert.Equal(new ItemId(PowerSaver), plan.ItemId);
        // An id that matches no plan throws rather than giving an empty list.
        Assert.Throws<ArgumentOutOfRangeException>(() => host.Collect<PowerPlan>(new ItemId("Microsoft:PowerPlan\\{unknown}")));
    }

    [Fact]
    public void FailingWmiQueryGivesNoPowerPlans()
    {
        Host.SetFile("WMI_DATA", Encoding.UTF8.GetBytes("""{ "root\\cimv2": {} }"""));
        using var host = new Host();

        Assert.Empty(host.Collect<PowerPlan>());
    }

    [Fact]
    public void PowerSourceIsTheLatestStateAndItsChangeEventsAreCollectedOnce()
    {
        using var host = new Host();
        // Before any event, PowerSource has no item.
        Assert.Empty(host.Collect<PowerSource>());

        host.Sns.Raise(new AcDcPowerSourceEvent { Condition = SystemPowerCondition.AcOnLine });
        host.Sns.Raise(new AcDcPowerSourceEvent { Condition = SystemPowerCondition.OnBattery });

        // State keeps only the latest condition, while both changes are queued as events.
        Assert.Equal(PowerStatus.PowerStatusOnBattery, Assert.Single(host.Collect<PowerSource>()).Value.State);
        Assert.Equal([PowerStatus.PowerStatusPluggedIn, PowerStatus.PowerStatusOnBattery], host.Collect<PowerSourceChangeEvent>().Select(e => e.Value.StateChange));
        // Collecting the events empties the queue, so a second collect finds nothing.
        Assert.Empty(host.Collect<PowerSourceChangeEvent>());
        // Each event reports one change on the item "AdapterPlug".
        Assert.Equal(2, host.Changes.Count(c => c.DatatypeId.Value == nameof(PowerSourceChangeEvent) && c.ItemId == new ItemId("AdapterPlug")));
    }

    [Fact]
    public void UnknownPowerConditionThrowsAndLeavesStateAndCache()
    {
        using var host = new Host();
        host.Sns.Raise(new AcDcPowerSourceEvent { Condition = SystemPowerCondition.AcOnLine });

        // Condition 7 maps to no status. The handler's exception reaches the test through Raise,
        // and afterwards state, queue and changes all look as they did after the first event
        // alone.
        Assert.Throws<DtpException>(() => host.Sns.Raise(new AcDcPowerSourceEvent { Condition = (SystemPowerCondition)7 }));

        Assert.Equal(PowerStatus.PowerStatusPluggedIn, Assert.Single(host.Collect<PowerSource>()).Value.State);
        Assert.Single(host.Collect<PowerSourceChangeEvent>());
        Assert.Single(host.Changes);
    }

    [Fact]
    public void PowerModeResumeAndSuspendBecomeEventsAndStatusChangeIsIgnored()
    {
        using var host = new Host();

        // StatusChange gives neither an event nor a change, so three notifications yield two
        // events.
        foreach (var mode in new[] { PowerModeChangedEvent.PowerMode.Resume, PowerModeChangedEvent.PowerMode.StatusChange, PowerModeChangedEvent.PowerMode.Suspend })
        {
            host.Sns.Raise(new PowerModeChangedEvent { Mode = mode });
        }

        Assert.Equal([SuspendResumeEventType.SuspendResumeEventResume, SuspendResumeEventType.SuspendResumeEventSuspend], host.Collect<SuspendResumeEvent>().Select(e => e.Value.Type));
        Assert.Equal(2, host.Changes.Count);
    }

    [Fact]
    public void SuspendResumeNotificationsArriveAfterTwentySeconds()
    {
        using var host = new Host();

        host.Sns.Raise(new SuspendResumeNotificationEvent { Type = SuspendResumeNotificationEvent.SuspendResumeType.SystemSuspend });
        host.Sns.Raise(new SuspendResumeNotificationEvent { Type = SuspendResumeNotificationEvent.SuspendResumeType.SystemResume });
        // Together with the 4 seconds below, this brackets the expected delay: nothing is
        // collected at 18 seconds, and both events are there at 22.
        Thread.Sleep(TimeSpan.FromSeconds(18));
        Assert.Empty(host.Collect<SuspendResumeEvent>());

        Thread.Sleep(TimeSpan.FromSeconds(4));
        // The delayed handlers run on separate continuations, so the comparison sorts the events
        // instead of relying on their order.
        Assert.Equal(
            [SuspendResumeEventType.SuspendResumeEventSuspended, SuspendResumeEventType.SuspendResumeEventUnattendResumed],
            host.Collect<SuspendResumeEvent>().Select(e => e.Value.Type).Order());
    }

    [Fact]
    public void EffectivePowerModeNotificationSetsTheModeAndQueuesAnEvent()
    {
        using var host = new Host();
        // Before any notification, the single item holds 0, which is no member of
        // EffectivePowerMode.
        Assert.Equal(0, (int)Assert.Single(host.Collect<EppPowerData>()).Value.EffectivePowerMode);

        host.Sns.Raise(new EffectivePowerModeNotification { EffectivePowerMode = EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeGameMode });

        Assert.Equal(EffectivePowerMode.GameMode, Assert.Single(host.Collect<EppPowerData>()).Value.EffectivePowerMode);
        // Datatypes is qualified here because the notification of the same name is aliased as
        // EffectivePowerModeNotification.
        Assert.Equal(EffectivePowerMode.GameMode, Assert.Single(host.Collect<Datatypes.EffectivePowerModeEvent>()).Value.EffectivePowerMode);
        Assert.Empty(host.Collect<Datatypes.EffectivePowerModeEvent>());
        // The change is reported on the item "System".
        Assert.Equal(new ItemId("System"), Assert.Single(host.Changes).ItemId);
    }

    [Fact]
    public void OnlyTheTenLatestEffectivePowerModeEventsStay()
    {
        using var host = new Host();
        var start = DateTime.UtcNow;

        // Twelve notifications are raised one second apart. Only the latest ten remain, oldest
        // first, so seconds 2 through 11 are kept.
        for (var i = 0; i < 12; i++)
        {
            host.Sns.Raise(new EffectivePowerModeNotification { OccurrenceTime = start.AddSeconds(i) });
        }

        Assert.Equal(Enumerable.Range(2, 10).Select(i => start.AddSeconds(i)), host.Collect<Datatypes.EffectivePowerModeEvent>().Select(e => e.Value.Timestamp!.ToDateTime()));
    }

    [Fact]
    public void UnmappedEffectivePowerModeAndUnknownItemIdThrow()
    {
        using var host = new Host();

        // 42 maps to no mode, so the notification throws and nothing is queued.
        Assert.Throws<ArgumentException>(() => host.Sns.Raise(new EffectivePowerModeNotification { EffectivePowerMode = (EFFECTIVE_POWER_MODE)42 }));
        Assert.Empty(host.Collect<Datatypes.EffectivePowerModeEvent>());
        // Any item id other than "System" is refused for EppPowerData.
        Assert.Throws<ArgumentOutOfRangeException>(() => host.Collect<EppPowerData>(new ItemId("Other")));
    }

    [Fact]
    public void ModernStandbyIsReadFromTheFadtFlags()
    {
        // 116 bytes just covers the four Flags bytes at offsets 112 through 115.
        var fadt = new byte[116];
        fadt[114] = 0x20; // bit 21 of the little-endian Flags at offset 112
        Host.SetFile("ACPI_FACP", fadt);
        using var host = new Host();

        Assert.True(Assert.Single(host.Collect<ModernStandbySupportStatus>()).Value.MsbAcpiEnabled);
        // A specific item id is refused for this datatype.
        Assert.Throws<UnsupportedItemIdException>(() => host.Collect<ModernStandbySupportStatus>(new ItemId("MsbAcpiEnabled")));
    }

    [Fact]
    public void WithoutSystemNotificationThePluginStartsAndPowerPlansStillCollect()
    {
        // Without the notification service, the plug-in still starts, and the WMI-based collection
        // does not depend on that service.
        using var host = new Host(withSystemNotification: false);

        Assert.Equal(2, host.Collect<PowerPlan>().Count);
    }

    [Fact]
    public void AfterStopNotificationsNoLongerReachThePlugin()
    {
        using var host = new Host();
        // Host.Dispose calls OnStop again when the test ends.
        host.Plugin.OnStop();

        // After the stop, this event changes no state and reports no change.
        host.Sns.Raise(new AcDcPowerSourceEvent { Condition = SystemPowerCondition.OnBattery });

        Assert.Empty(host.Collect<PowerSource>());
        Assert.Empty(host.Changes);
    }

    /// <summary>
    /// JsonSerializer.Serialize returns a quoted JSON string literal with the backslashes escaped.
    /// </summary>
    private static string Quote(string value) => System.Text.Json.JsonSerializer.Serialize(value);
}
