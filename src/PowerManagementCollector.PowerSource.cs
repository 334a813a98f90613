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
using Torritix.TechHub.Sdk.Exceptions;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

public partial class PowerManagementCollector
{
    #region Data Members

    /// <summary>
    /// The item id of power source.
    /// </summary>
    private readonly ItemId _adapterPlugItemId = new("AdapterPlug");

    /// <summary>
    /// The datatypeId of power source change event.
    /// </summary>
    private readonly DatatypeId _adapterPlugDatatypeId = new PowerSourceChangeEvent().Metadata.DatatypeId;

    /// <summary>
    /// The cached events.
    /// <para>Here we use a like container </para>
    /// </summary>
    private readonly List<(PowerSourceChangeEvent ChangeEvent, DateTimeOffset CaptureTime)> _cachedAdapterPlugEvents = new();

    /// <summary>
    /// The cached power status.
    /// </summary>
    private PowerStatus _powerStatus;

    /// <summary>
    /// The event listener of power source notifications.
    /// </summary>
    private IEventListener? _powerSourceEventListener;

    #endregion

    #region OnStart/OnStop

    /// <summary>
    /// Subscribes to AC/DC power source changes and starts the listener; any failure, including a
    /// missing notification plugin, is logged and swallowed so the other features still start.
    /// </summary>
    private void OnStart_AdapterPlug()
    {
        try
        {
            // Hook the handler to get Power-Setting notification
            // NOTE:
            // In this unittest windows CI git action, the msft-hyperv has no item of Battery.
            // so here fake the power source notification with AcDcPowerSourceEvent
            var sns = _sns ?? throw new Exception("plugin of ISystemNotificationSupport is not available");

            // The argument is passed as true; its meaning is defined by
            // AcDcPowerSourceEvent.UserArgument.
            var arg = new AcDcPowerSourceEvent.UserArgument(true);
            _powerSourceEventListener = sns.GetEventListener<AcDcPowerSourceEvent>(OnAcDcPowerSourceEvent, arg);

            _powerSourceEventListener.RunAsync();
        }
        catch (Exception e)
        {
            // The message names PowerSettingEvent even though the listener is for
            // AcDcPowerSourceEvent.
            _log.Error($"{nameof(PowerManagementCollector)}: failed to register {typeof(PowerSettingEvent)}").Debug(e);
        }
    }

    /// <summary>
    /// Disposes the listener first so no new events are cached after the Clear below.
    /// </summary>
    private void OnStop_AdapterPlug()
    {
        try
        {
            _powerSourceEventListener?.Dispose();
        }
        catch (Exception e)
        {
            _log.Error("failed to unsubscribe Power-Setting notification from PowerManagementCollector: " + e.Message);
        }

        lock (_cachedAdapterPlugEvents)
        {
            _cachedAdapterPlugEvents.Clear();
        }
    }

    #endregion

    #region Collect Methods

    /// <summary>
    /// Reports the last known power source. The value stays empty until the first AC/DC
    /// notification arrives, because nothing reads the state at startup.
    /// </summary>
    [CollectionMethod]
    private List<CollectionDatatypeItem<PowerSource>> CollectPowerSourceData(
        ItemId itemId,
        CancellationToken _)
    {
        // We have only one ItemId for this datatype,
        // so the itemId can be only what _adapterPlugItemId is or AllInstances or Any
        if (itemId.IsSpecific && itemId != _adapterPlugItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        // default means no notification has been seen yet, so an empty list is returned rather
        // than a guessed state.
        if (_powerStatus != default)
        {
            return
            [
                new CollectionDatatypeItem<PowerSource>(
                    new PowerSource { State = _powerStatus },
                    _adapterPlugItemId,
                    DateTimeOffset.UtcNow),
            ];
        }

        return [];
    }

    [CollectionMethod]
    private List<CollectionDatatypeItem<PowerSourceChangeEvent>> CollectPowerSourceEvent(
        ItemId itemId,
        CancellationToken _)
    {
        // We have only one ItemId for this datatype,
        // so the itemId can be only what _adapterPlugItemId is or AllInstances or Any
        if (itemId.IsSpecific && itemId != _adapterPlugItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        // The lock keeps the snapshot and the Clear atomic with respect to the event handler, so
        // no event is lost or reported twice.
        lock (_cachedAdapterPlugEvents)
        {
            // Here we should move the data out of cache
            // in case the framework tries to collect again before the reader reads data
            var list = _cachedAdapterPlugEvents
                .Select(i => new CollectionDatatypeItem<PowerSourceChangeEvent>(i.ChangeEvent, _adapterPlugItemId, i.CaptureTime))
                .ToList();

            _cachedAdapterPlugEvents.Clear();

            return list;
        }
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Runs on the listener's thread. The status field is written outside the lock; only the cache
    /// list is guarded.
    /// </summary>
    private void OnAcDcPowerSourceEvent(AcDcPowerSourceEvent event_)
    {
        // An unknown condition throws before anything is cached or signalled, so the status and
        // cache stay unchanged.
        _powerStatus = event_.Condition switch
        {
            AcDcPowerSourceEvent.SystemPowerCondition.AcOnLine => PowerStatus.PowerStatusPluggedIn,
            AcDcPowerSourceEvent.SystemPowerCondition.OnBattery => PowerStatus.PowerStatusOnBattery,
            _ => throw new DtpException($"invalid value of {nameof(AcDcPowerSourceEvent.SystemPowerCondition)}: {event_.Condition}"),
        };

        lock (_cachedAdapterPlugEvents)
        {
            var pce = new PowerSourceChangeEvent
            {
                Timestamp = Timestamp.FromDateTime(event_.OccurrenceTime),
                StateChange = _powerStatus,
            };

            // This is a like container, so we should not have much item in the container
            _cachedAdapterPlugEvents.Add((pce, DateTimeOffset.UtcNow));
        }

        // Notify it that we have particular data change.
        OnDatatypeValueChanged(new(event_.OccurrenceTime, _adapterPlugDatatypeId, _adapterPlugItemId));
    }

    #endregion
}
