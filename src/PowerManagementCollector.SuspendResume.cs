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
    /// <summary>
    /// The item id of suspend/resume event.
    /// </summary>
    private readonly ItemId _suspendResumeItemId = new("SuspendResumeEvent");

    /// <summary>
    /// The datatypeId of suspend/resume event.
    /// </summary>
    private readonly DatatypeId _suspendResumeDatatypeId = new SuspendResumeEvent().Metadata.DatatypeId;

    /// <summary>
    /// The cached events.
    /// <para>Here we use a like container </para>
    /// </summary>
    private readonly Queue<SuspendResumeEvent> _cachedSuspendResumeEvents = new();

    /// <summary>
    /// The event listener of power mode change notifications.
    /// </summary>
    private IEventListener? _powerModeChangedEventListener;

    /// <summary>
    /// The event listener of suspend/resume notifications.
    /// </summary>
    private IEventListener? _suspendResumeEventListener;

    /// <summary>
    /// Handles suspend/resume notifications; these map to the Suspended and UnattendResumed event
    /// types, which are distinct from those produced by OnPowerModeChanged.
    /// </summary>
    private void OnSuspendResumeNotification(SuspendResumeNotificationEvent e)
    {
        var event_ = new SuspendResumeEvent
        {
            Timestamp = Timestamp.FromDateTimeOffset(e.OccurrenceTime),
            Type = e.Type switch
            {
                SuspendResumeNotificationEvent.SuspendResumeType.SystemResume => SuspendResumeEventType.SuspendResumeEventUnattendResumed,
                SuspendResumeNotificationEvent.SuspendResumeType.SystemSuspend => SuspendResumeEventType.SuspendResumeEventSuspended,
                _ => throw new DtpException($"invalid value of {nameof(SuspendResumeNotificationEvent.SuspendResumeType)}: {e.Type}"),
            },
        };

        // The queue is unbounded and only drained by CollectSuspendResumeEvent.
        lock (_cachedSuspendResumeEvents)
        {
            // This is like a queue, so we should not have much item in it
            _cachedSuspendResumeEvents.Enqueue(event_);
        }

        // Notify it that we have particular data change.
        OnDatatypeValueChanged(new(e.OccurrenceTime, _suspendResumeDatatypeId, _suspendResumeItemId));
    }

    /// <summary>
    /// Power mode changes other than Resume and Suspend are ignored. The timestamp is the handling
    /// time, since this event carries no occurrence time.
    /// </summary>
    private void OnPowerModeChanged(PowerModeChangedEvent e)
    {
        if (e.Mode is not PowerModeChangedEvent.PowerMode.Resume and not PowerModeChangedEvent.PowerMode.Suspend)
        {
            return;
        }

        // The same instant is used for the payload and the change notification so the two agree.
        var now = DateTimeOffset.UtcNow;

        var event_ = new SuspendResumeEvent
        {
            Timestamp = Timestamp.FromDateTimeOffset(now),
            Type = e.Mode == PowerModeChangedEvent.PowerMode.Resume
                ? SuspendResumeEventType.SuspendResumeEventResume
                : SuspendResumeEventType.SuspendResumeEventSuspend,
        };

        lock (_cachedSuspendResumeEvents)
        {
            // This is like a queue, so we should not have much item in it
            _cachedSuspendResumeEvents.Enqueue(event_);
        }

        // Notify it that we have particular data change.
        OnDatatypeValueChanged(new(now, _suspendResumeDatatypeId, _suspendResumeItemId));
    }

    /// <summary>
    /// The two listeners are subscribed in separate try blocks, so a failure in one does not
    /// prevent the other.
    /// </summary>
    private void OnStart_SuspendResume()
    {
        try
        {
            var sns = _sns ?? throw new Exception("plugin of ISystemNotificationSupport is not available");

            _powerModeChangedEventListener = sns.GetEventListener<PowerModeChangedEvent>(OnPowerModeChanged);

            _powerModeChangedEventListener.RunAsync();
        }
        catch (Exception e)
        {
            _log.Error("failed to subscribe the power mode change event").Debug(e);
        }

        // hook the event listener here.
        try
        {
            var sns = _sns ?? throw new Exception("plugin of ISystemNotificationSupport is not available");

            _suspendResumeEventListener = sns.GetEventListener<SuspendResumeNotificationEvent>(OnSuspendResumeNotification);
            // Applies a 20 second delay interval to this listener only; its exact effect is
            // defined by the listener.
            _suspendResumeEventListener.SetDelayInterval(TimeSpan.FromSeconds(20));

            _suspendResumeEventListener.RunAsync();
        }
        catch (Exception e)
        {
            _log.Error("failed to subscribe the suspend/resume notification event").Debug(e);
        }
    }

    /// <summary>
    /// Unlike the other features, the suspend/resume cache is not cleared on stop, so queued events
    /// remain until the next collection.
    /// </summary>
    private void OnStop_SuspendResume()
    {
        using var l = DebugEx.TraceEntryAndExit();

        try
        {
            _powerModeChangedEventListener?.Dispose();
        }
        catch (Exception e)
        {
            _log.Error("failed to unsubscribe the power mode change event").Debug(e);
        }

        try
        {
            _suspendResumeEventListener?.Dispose();
        }
        catch (Exception e)
        {
            _log.Error("failed to unsubscribe the suspend resume event").Debug(e);
        }
    }

    #region CollectMethod

    [CollectionMethod]
    private List<CollectionDatatypeItem<SuspendResumeEvent>> CollectSuspendResumeEvent(
    ItemId itemId,
    CancellationToken cancellationToken)
    {
        // We have only one ItemId for this datatype,
        // so the itemId can be only what _suspendResumeItemId is or AllInstances or Any
        if (itemId.IsSpecific && itemId != _suspendResumeItemId)
        {
            throw new ArgumentOutOfRangeException($"the item '{itemId}' does not exist");
        }

        var result = new List<CollectionDatatypeItem<SuspendResumeEvent>>();

        // Dequeues everything under the lock. Each item keeps its own event time as the capture
        // time, not the collection time.
        lock (_cachedSuspendResumeEvents)
        {
            // Here we should move the data out of cache
            // in case the framework tries to collect again before the reader reads data
            while (_cachedSuspendResumeEvents.Any())
            {
                var i = _cachedSuspendResumeEvents.Dequeue();
                result.Add(new CollectionDatatypeItem<SuspendResumeEvent>(
                    i,
                    _suspendResumeItemId,
                    i.Timestamp.ToDateTimeOffset()));
            }
        }

        return result;
    }
    #endregion
}
