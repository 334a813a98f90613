// Plays the TechHub agent's part with the stand-ins of stubs/: starts the plug-in, hands it the
// events that standard input asks for, collects what it asks for, and stops the plug-in at the end.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Identifiers;

// The service plays the operating system for the events read below and is also registered as a
// plug-in of the agent that the collector is given.
var sns = new SystemNotificationService();
var agent = new Agent();
agent.PluginManager.Add(sns);
var plugin = new PowerManagementCollector(agent);
agent.PluginManager.Add(plugin);
// Each change the plug-in reports is printed as one line: the datatype id, the item id and the
// time in round-trip ("O") format.
plugin.DatatypeValueChanged += e => Console.WriteLine($"changed {e.DatatypeId} {e.ItemId} {e.Time:O}");
// The plug-in is started before any line is read, so every command below reaches a started
// plug-in.
plugin.OnStart();

// ReadLine gives null once standard input ends, and that ends the loop.
while (Console.ReadLine() is { } line)
{
    // The line splits into at most three words, and the third takes the rest of the line; for
    // example "collect PowerSource a b" gives "collect", "PowerSource" and "a b". Runs of spaces
    // give no empty words.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // A blank line leaves no words and is skipped.
    if (words.Length == 0)
    {
        continue;
    }

    // Any failure, whether an unknown command, a bad argument or an exception from the plug-in, is
    // printed, and the loop goes on with the next line.
    try
    {
        switch (words[0])
        {
            case "acdc":
                // An undelayed listener runs the plug-in's handler on this thread, so what that
                // handler throws lands in the catch below.
                sns.Raise(new AcDcPowerSourceEvent { Condition = Parse<AcDcPowerSourceEvent.SystemPowerCondition>(words) });
                break;
            case "epm":
                sns.Raise(new EffectivePowerModeEvent { EffectivePowerMode = Parse<EFFECTIVE_POWER_MODE>(words) });
                break;
            case "powermode":
                sns.Raise(new PowerModeChangedEvent { Mode = Parse<PowerModeChangedEvent.PowerMode>(words) });
                break;
            case "suspendresume":
                sns.Raise(new SuspendResumeNotificationEvent { Type = Parse<SuspendResumeNotificationEvent.SuspendResumeType>(words) });
                break;
            case "wait":
                // The seconds are parsed with the invariant culture, so "0.5" is half a second in
                // any locale; waiting lets delayed listeners deliver their events.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Argument(words), CultureInfo.InvariantCulture)));
                break;
            case "collect":
                // The optional third word names one item; without it, every item is asked for.
                var itemId = words.Length > 2 ? new ItemId(words[2]) : ItemId.AllInstances;
                // Collect gives CollectionDatatypeItem<T> of varying T as plain objects, so
                // dynamic reads their members.
                foreach (dynamic item in plugin.Collect(new DatatypeId(Argument(words)), itemId, CancellationToken.None))
                {
                    object value = item.Value;
                    // DeclaredOnly lists only the datatype's own properties, which leaves out the
                    // inherited Metadata.
                    var properties = value.GetType()
                        .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Select(p => $"{p.Name}={p.GetValue(value)}");
                    Console.WriteLine($"{words[1]} {item.ItemId} {item.CaptureTime:O} {string.Join(' ', properties)}");
                }

                break;
            default:
                throw new ArgumentException($"unknown command '{words[0]}'");
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.GetType().Name}: {e.Message}");
    }
}

plugin.OnStop();

// The command's argument; an enum member by name or by number.
static string Argument(string[] words) => words.Length > 1 ? words[1] : throw new ArgumentException($"'{words[0]}' needs an argument");

// Enum.Parse also accepts a number that names no member; for example "acdc 7" gives
// (SystemPowerCondition)7.
static T Parse<T>(string[] words)
    where T : struct, Enum
    => Enum.Parse<T>(Argument(words), ignoreCase: true);
