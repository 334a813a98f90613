// Stand-in for the TechHub datatypes that the plug-in collects. An enum's 0 means that nothing
// has been seen yet.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Datatypes;

public enum PowerStatus
{
    PowerStatusPluggedIn = 1,
    PowerStatusOnBattery,
}

public enum SuspendResumeEventType
{
    SuspendResumeEventResume = 1,
    SuspendResumeEventSuspend,
    SuspendResumeEventSuspended,
    SuspendResumeEventUnattendResumed,
}

public enum EffectivePowerMode
{
    BatteryStaver = 1,
    BetterBattery,
    Balanced,
    BetterPerformance,
    HighPerformance,
    MaxPerformance,
    GameMode,
}

public sealed class PowerPlan : DatatypeBase
{
    public string Name { get; set; } = "";

    public bool IsActive { get; set; }
}

public sealed class PowerSource : DatatypeBase
{
    public PowerStatus State { get; set; }
}

public sealed class PowerSourceChangeEvent : DatatypeBase
{
    public Timestamp? Timestamp { get; set; }

    public PowerStatus StateChange { get; set; }
}

public sealed class SuspendResumeEvent : DatatypeBase
{
    public Timestamp Timestamp { get; set; } = new();

    public SuspendResumeEventType Type { get; set; }
}

public sealed class EppPowerData : DatatypeBase
{
    public EffectivePowerMode EffectivePowerMode { get; set; }
}

public sealed class EffectivePowerModeEvent : DatatypeBase
{
    public Timestamp? Timestamp { get; set; }

    public EffectivePowerMode EffectivePowerMode { get; set; }
}

public sealed class ModernStandbySupportStatus : DatatypeBase
{
    public bool MsbAcpiEnabled { get; set; }
}
