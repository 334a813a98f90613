// Stand-in for the System Notification plug-in: its interface, its listeners and its events, and
// SystemNotificationService, which plays the operating system that raises the events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Torritix.TechHub.Plugins.SystemNotification
{
    public interface IEventListener : IDisposable
    {
        /// <summary>
        /// Starts passing events on to the handler.
        /// </summary>
        Task RunAsync();

        /// <summary>
        /// Passes each event on that long after it came.
        /// </summary>
        void SetDelayInterval(TimeSpan interval);
    }

    public interface ISystemNotificationSupport
    {
        /// <summary>
        /// A listener that passes events of type <typeparamref name="T"/> to the handler once it runs.
        /// </summary>
        IEventListener GetEventListener<T>(Action<T> handler, object? argument = null);
    }

    /// <summary>
    /// Hands each raised event to every running listener of its type. The listeners' argument is
    /// taken and not used.
    /// </summary>
    public sealed class SystemNotificationService : ISystemNotificationSupport
    {
        private readonly List<Listener> _listeners = [];

        public IEventListener GetEventListener<T>(Action<T> handler, object? argument = null)
        {
            var listener = new Listener(typeof(T), e => handler((T)e));
            lock (_listeners)
            {
                _listeners.Add(listener);
            }

            return listener;
        }

        /// <summary>
        /// Raises an event. An undelayed listener's handler runs on this thread, and what it
        /// throws reaches the caller; a delayed one's runs later, and what it throws is written to
        /// standard error.
        /// </summary>
        public void Raise(object notification)
        {
            List<Listener> listeners;
            lock (_listeners)
            {
                listeners = _listeners.Where(l => l.IsRunning && l.EventType == notification.GetType()).ToList();
            }

            foreach (var listener in listeners)
            {
                listener.Pass(notification);
            }
        }

        private sealed class Listener(Type eventType, Action<object> handler) : IEventListener
        {
            private TimeSpan _delay;

            private bool _disposed;

            public Type EventType => eventType;

            public bool IsRunning { get; private set; }

            public Task RunAsync()
            {
                IsRunning = !_disposed;
                return Task.CompletedTask;
            }

            public void SetDelayInterval(TimeSpan interval) => _delay = interval;

            public void Dispose()
            {
                _disposed = true;
                IsRunning = false;
            }

            public void Pass(object notification)
            {
                if (_delay <= TimeSpan.Zero)
                {
                    handler(notification);
                    return;
                }

                Task.Delay(_delay).ContinueWith(_ =>
                {
                    try
                    {
                        if (IsRunning)
                        {
                            handler(notification);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"error: {e.GetType().Name}: {e.Message}");
                    }
                });
            }
        }
    }
}

namespace Torritix.TechHub.Plugins.SystemNotification.Events
{
    public sealed class AcDcPowerSourceEvent
    {
        public enum SystemPowerCondition
        {
            AcOnLine,
            OnBattery,
        }

        public SystemPowerCondition Condition { get; init; }

        public DateTime OccurrenceTime { get; init; } = DateTime.UtcNow;

        /// <summary>
        /// The argument of a listener of this event.
        /// </summary>
        public sealed record UserArgument(bool Value);
    }

    public sealed class PowerSettingEvent
    {
    }

    /// <summary>
    /// A power mode change; it carries no occurrence time.
    /// </summary>
    public sealed class PowerModeChangedEvent
    {
        public enum PowerMode
        {
            Resume = 1,
            StatusChange,
            Suspend,
        }

        public PowerMode Mode { get; init; }
    }

    public sealed class SuspendResumeNotificationEvent
    {
        public enum SuspendResumeType
        {
            SystemResume,
            SystemSuspend,
        }

        public SuspendResumeType Type { get; init; }

        public DateTimeOffset OccurrenceTime { get; init; } = DateTimeOffset.UtcNow;
    }

    public enum EFFECTIVE_POWER_MODE
    {
        TechHubEffectivePowerModeBatterSaver,
        TechHubEffectivePowerModeBetterBattery,
        TechHubEffectivePowerModeBalanced,
        TechHubEffectivePowerModeBetterPerformance,
        TechHubEffectivePowerModeHighPerformance,
        TechHubEffectivePowerModeMaxPerformance,
        TechHubEffectivePowerModeGameMode,
    }

    public sealed class EffectivePowerModeEvent
    {
        public EFFECTIVE_POWER_MODE EffectivePowerMode { get; init; }

        public DateTime OccurrenceTime { get; init; } = DateTime.UtcNow;
    }
}
