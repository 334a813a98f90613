using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using Xunit;

// The tests set process-wide environment variables (WMI_DATA, ACPI_FACP).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Plugins.Tests;

/// <summary>
/// Plays the agent: the plug-in made with the stand-in System Notification plug-in, and started.
/// </summary>
internal sealed class Host : IDisposable
{
    public SystemNotificationService Sns { get; } = new();

    public PowerManagementCollector Plugin { get; }

    public List<DatatypeValueChangedEventArgs> Changes { get; } = [];

    public Host(bool withSystemNotification = true)
    {
        var agent = new Agent();
        if (withSystemNotification)
        {
            agent.PluginManager.Add(Sns);
        }

        Plugin = new PowerManagementCollector(agent);
        agent.PluginManager.Add(Plugin);
        Plugin.DatatypeValueChanged += e =>
        {
            lock (Changes)
            {
                Changes.Add(e);
            }
        };
        Plugin.OnStart();
    }

    public List<CollectionDatatypeItem<T>> Collect<T>(ItemId? itemId = null)
        where T : DatatypeBase, new()
        => Plugin.Collect(new T().Metadata.DatatypeId, itemId ?? ItemId.AllInstances, default)
            .Cast<CollectionDatatypeItem<T>>()
            .ToList();

    /// <summary>
    /// Writes a file of the test's own and points the environment variable at it.
    /// </summary>
    public static void SetFile(string variable, byte[] content)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        Environment.SetEnvironmentVariable(variable, path);
    }

    public void Dispose() => Plugin.OnStop();
}
