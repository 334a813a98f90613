using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf.WellKnownTypes;
using EffectivePowerModeEvent = Torritix.TechHub.Datatypes.EffectivePowerModeEvent;
using EffectivePowerModeNotification = Torritix.TechHub.Plugins.SystemNotification.Events.EffectivePowerModeEvent;

namespace Torritix.TechHub.Plugins;

public partial class PowerManagementCollector
{
    #region Data Members

    /// <summary>
    /// The maximum number of cached effective power mode events.
    /// </summary>
    private const int MaxCachedEpmEvents = 10;

    /// <summary>
    /// The GUID of the energy saver settings subgroup.
    /// </summary>
    private readonly Guid EnergySaverSubgroupGuid = new("de830923-a562-41af-a086-e3a2c6bad2da");

    private readonly Guid EnergySaverBatteryThresholdGuid = new("e69653ca-cf7f-4f05-aa73-cb833fa90ad4");

    /// <summary>
    /// The item id of Epp Power.
    /// </summary>
    private readonly ItemId _eppPowerItemId = new("System");

    /// <summary>
    /// The datatypeId of effective power mode event.
    /// </summary>
    private readonly DatatypeId _epmEventDatatypeId = new EffectivePowerModeEvent().Metadata.DatatypeId;

    /// <summary>
    /// The list to hold effective power mode event recently occurring.
    /// </summary>
    /// <remarks>
    /// This container is supposed to be a like queue.
    /// We add new event into it when the even occurs and remove it once DTP collects it.
    /// </remarks>
    private readonly List<EffectivePowerModeEvent> _cachedEpmEvents = [];

    /// <summary>
    /// The cached effective power mode.
    /// </summary>
    private EffectivePowerMode? _effectivePowerMode;

    /// <summary>
    /// The event listener of effective power mode notifications.
    /// </summary>
    private IEventListener? _effectivePowerModeEventListener;

    #endregion

    #region Event handlers

    /// <summary>
    /// Maps the notification's mode onto the datatype enum, records it as the current mode and
    /// queues an event. An unmapped mode throws before any state changes.
    /// </summary>
    private void OnEffectivePowerModeEvent(EffectivePowerModeNotification @event)
    {
        var epm = @event.EffectivePowerMode switch
        {
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeBatterSaver => EffectivePowerMode.BatteryStaver,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeBetterBattery => EffectivePowerMode.BetterBattery,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeBalanced => EffectivePowerMode.Balanced,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeBetterPerformance => EffectivePowerMode.BetterPerformance,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeHighPerformance => EffectivePowerMode.HighPerformance,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeMaxPerformance => EffectivePowerMode.MaxPerformance,
            EFFECTIVE_POWER_MODE.TechHubEffectivePowerModeGameMode => EffectivePowerMode.GameMode,
            _ => throw new ArgumentException($"invalid value of {nameof(EffectivePowerModeNotification.EffectivePowerMode)}: {@event.EffectivePowerMode}"),
        };

        // Kept so CollectEppPowerData can report the latest mode without draining the event queue.
        _effectivePowerMode = epm;

        var epme = new EffectivePowerModeEvent
        {
            EffectivePowerMode = epm,
            Timestamp = Timestamp.FromDateTime(@event.OccurrenceTime),
        };

        // Bounded to MaxCachedEpmEvents: when an 11th event arrives, the oldest one is dropped, so
        // only the 10 most recent survive between collections.
        lock (_cachedEpmEvents)
        {
            _cachedEpmEvents.Add(epme);

            if (_cachedEpmEvents.Count > MaxCachedEpmEvents)
            {
                _cachedEpmEvents.RemoveAt(0);
            }
        }

        OnDatatypeValueChanged(new(@event.OccurrenceTime, _epmEventDatatypeId, _eppPowerItemId));
    }
    #endregion

    #region OnStart/OnStop

    /// <summary>
    /// Subscribes to effective power mode changes. A missing notification plugin is handled as an
    /// error that is logged and not rethrown.
    /// </summary>
    private void OnStart_EppPower()
    {
        try
        {
            if (_sns is null)
            {
                throw new Exception("SNS was not found");
            }

            _effectivePowerModeEventListener = _sns.GetEventListener<EffectivePowerModeNotification>(OnEffectivePowerModeEvent);

            _effectivePowerModeEventListener.RunAsync();
        }
        catch (Exception e)
        {
            _log.Error($"{nameof(PowerManagementCollector)}: failed to register {typeof(EffectivePowerModeNotification)}").Debug(e);
        }
    }

    /// <summary>
    /// Disposes the listener first so no new events are cached after the Clear below.
    /// </summary>
    private void OnStop_EppPower()
    {
        try
        {
            _effectivePowerModeEventListener?.Dispose();
        }
        catch (Exception e)
        {
            // The message mentions Power-Setting although this is the effective power mode
            // listener.
            _log.Error("failed to unsubscribe Power-Setting notification from PowerManagementCollector: " + e.Message);
        }

        lock (_cachedEpmEvents)
        {
            _cachedEpmEvents.Clear();
        }
    }

    #endregion

    #region Collect Methods

    /// <summary>
    /// Always returns exactly one item. Before any notification the mode is reported as enum value
    /// 0.
    /// </summary>
    [CollectionMethod]
    private List<CollectionDatatypeItem<EppPowerData>> CollectEppPowerData(
    ItemId itemId,
    CancellationToken _)
    {
        // We have only one ItemId for this datatype,
        // so the itemId can be only what _eppPowerItemId is or AllInstances or Any
        if (itemId.IsSpecific && itemId != _eppPowerItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        var result = new EppPowerData
        {
            EffectivePowerMode = _effectivePowerMode ?? 0,
        };

        return new()
        {
            new CollectionDatatypeItem<EppPowerData>(result, _eppPowerItemId, DateTimeOffset.UtcNow),
        };
    }

    /// <summary>
    /// Drains the cached events. Each item is stamped with the collection time, not the event time;
    /// the event time stays inside the payload's Timestamp.
    /// </summary>
    [CollectionMethod]
    private List<CollectionDatatypeItem<EffectivePowerModeEvent>> CollectEffectivePowerModeEvent(
        ItemId itemId,
        CancellationToken _)
    {
        // We have only one ItemId for this datatype,
        // so the itemId can be only what _eppPowerItemId is or AllInstances or Any
        if (itemId.IsSpecific && itemId != _eppPowerItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        lock (_cachedEpmEvents)
        {
            // Here we should move the data out of cache
            // in case the framework tries to collect again before the reader reads data
            var list = _cachedEpmEvents
                .Select(i => new CollectionDatatypeItem<EffectivePowerModeEvent>(i, _eppPowerItemId, DateTimeOffset.UtcNow))
                .ToList();

            _cachedEpmEvents.Clear();

            return list;
        }
    }

    #endregion
}
