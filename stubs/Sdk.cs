// Stand-in for the TechHub agent's SDK assemblies: identifiers, the collection attributes and
// items, tracing, the plug-in log, the SDK's exceptions and the datatypes' metadata.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// The id of a datatype's item.
    /// </summary>
    public sealed record ItemId(string Value)
    {
        /// <summary>
        /// Asks for every item of a datatype.
        /// </summary>
        public static ItemId AllInstances { get; } = new("AllInstances");

        /// <summary>
        /// Asks for any one item of a datatype.
        /// </summary>
        public static ItemId Any { get; } = new("Any");

        public bool IsAll => this == AllInstances;

        public bool IsSpecific => !IsAll && this != Any;

        public override string ToString() => Value;
    }

    /// <summary>
    /// The id of a datatype.
    /// </summary>
    public sealed record DatatypeId(string Value)
    {
        public override string ToString() => Value;
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// What the agent knows of a datatype.
    /// </summary>
    public sealed record DatatypeMetadata(DatatypeId DatatypeId);
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// The base of every datatype: its id is its type's name.
    /// </summary>
    public abstract class DatatypeBase
    {
        public DatatypeMetadata Metadata => new(new DatatypeId(GetType().Name));
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// Marks a method that collects the items of the datatype that it returns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CollectionMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// One collected item of a datatype.
    /// </summary>
    public sealed record CollectionDatatypeItem<T>(T Value, ItemId ItemId, DateTimeOffset CaptureTime);

    /// <summary>
    /// Tracing of the plug-in's own steps.
    /// </summary>
    public static class DebugEx
    {
        /// <summary>
        /// Traces the caller's entry now and its exit when the result is disposed.
        /// </summary>
        public static IDisposable TraceEntryAndExit([CallerMemberName] string caller = "")
        {
            Trace.WriteLine($"enter {caller}");
            return new Exit(caller);
        }

        private sealed class Exit(string caller) : IDisposable
        {
            public void Dispose() => Trace.WriteLine($"exit {caller}");
        }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    /// <summary>
    /// A plug-in's log: each entry is a line on standard error with the log id and the level.
    /// </summary>
    public sealed class Logger(string logId)
    {
        public Logger Error(string message) => Write("Error", message);

        /// <summary>
        /// Adds the exception, mostly to an error just written.
        /// </summary>
        public Logger Debug(Exception exception) => Write("Debug", $"{exception.GetType().Name}: {exception.Message}");

        private Logger Write(string level, string message)
        {
            Console.Error.WriteLine($"[{logId}] {level}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    /// <summary>
    /// Declares a class as a plug-in of the agent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public string Id => id;

        public string Name => name;

        public string Description => description;
    }

    /// <summary>
    /// Declares a plug-in that this plug-in needs, at least in the given version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; } = "";

        public string Version { get; set; } = "";
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);
}

namespace Torritix.TechHub.Exceptions
{
    public class UnsupportedItemIdException(string message) : Exception(message);
}
