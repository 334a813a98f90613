// Stand-in for the TechHub agent as a plug-in sees it: the agent and its plug-in manager, and the
// base class of collector plug-ins through which the agent starts, stops and collects them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        PluginManager PluginManager { get; }
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Holds the plug-ins that the agent has loaded.
    /// </summary>
    public sealed class PluginManager
    {
        private readonly List<object> _plugins = [];

        public IReadOnlyList<object> Plugins => _plugins;

        public void Add(object plugin) => _plugins.Add(plugin);
    }

    /// <summary>
    /// The agent, with an empty plug-in manager to fill.
    /// </summary>
    public sealed class Agent : IAgent
    {
        public PluginManager PluginManager { get; } = new();
    }
}

namespace Torritix.TechHub.Sdk.ClientCoreExtensions
{
    public static class PluginManagerExtensions
    {
        /// <summary>
        /// The first plug-in that is a <typeparamref name="T"/>, or null.
        /// </summary>
        public static T? FindPlugin<T>(this PluginManager manager)
            where T : class
            => manager.Plugins.OfType<T>().FirstOrDefault();
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// A change of a datatype's item, as a plug-in tells the agent.
    /// </summary>
    public sealed record DatatypeValueChangedEventArgs(DateTimeOffset Time, DatatypeId DatatypeId, ItemId ItemId);

    public abstract class BaseCollectorPlugin
    {
        protected readonly Logger _log;

        /// <summary>
        /// The agent that loaded the plug-in; the plug-in's constructor sets it.
        /// </summary>
        protected IAgent _agent = null!;

        protected BaseCollectorPlugin(string logId)
        {
            _log = new Logger(logId);
        }

        /// <summary>
        /// Raised to the agent when a datatype's item has changed.
        /// </summary>
        public event Action<DatatypeValueChangedEventArgs>? DatatypeValueChanged;

        public virtual void OnStart()
        {
        }

        public virtual void OnStop()
        {
        }

        /// <summary>
        /// Collects the items of a datatype through the plug-in's [CollectionMethod] for it. What
        /// that method throws reaches the caller unwrapped.
        /// </summary>
        public IReadOnlyList<object> Collect(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
        {
            var method = GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.IsDefined(typeof(CollectionMethodAttribute)) && CollectedDatatype(m) == datatypeId)
                ?? throw new ArgumentException($"no collection method for the datatype '{datatypeId}'", nameof(datatypeId));

            var items = (IEnumerable)method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, [itemId, cancellationToken], null)!;
            return items.Cast<object>().ToList();
        }

        protected void OnDatatypeValueChanged(DatatypeValueChangedEventArgs args) => DatatypeValueChanged?.Invoke(args);

        /// <summary>
        /// The datatype T of a method that returns a list of CollectionDatatypeItem&lt;T&gt;.
        /// </summary>
        private static DatatypeId CollectedDatatype(MethodInfo method)
        {
            var datatype = method.ReturnType.GetGenericArguments()[0].GetGenericArguments()[0];
            return ((DatatypeBase)Activator.CreateInstance(datatype)!).Metadata.DatatypeId;
        }
    }
}
