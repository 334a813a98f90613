using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// Retrieves the power plans from the WMI provider.
/// </summary>
internal sealed class PowerPlanRetriever(Logger log) : IPowerPlanRetriever
{
    /// <summary>
    /// The WMI namespace of the power plans.
    /// </summary>
    private const string PowerNamespace = @"root\cimv2\power";

    private const string PowerPlanQuery = "SELECT InstanceID, ElementName, IsActive FROM Win32_PowerPlan";

    /// <summary>
    /// Queries WMI on every call; a failing query is logged and gives null.
    /// </summary>
    public IReadOnlyList<RetrievedPowerPlan>? GetAllPlans()
    {
        try
        {
            var searcher = new ManagementObjectSearcher(new ManagementScope(PowerNamespace), new ObjectQuery(PowerPlanQuery));
            var now = DateTimeOffset.UtcNow;

            return searcher.Get()
                .Select(o => new RetrievedPowerPlan(
                    new PowerPlan
                    {
                        Name = (string)o["ElementName"]!,
                        IsActive = (bool)o["IsActive"]!,
                    },
                    (string)o["InstanceID"]!,
                    now))
                .ToList();
        }
        catch (Exception e)
        {
            log.Error($"{nameof(PowerPlanRetriever)}: failed to query {PowerNamespace} for the power plans").Debug(e);
            return null;
        }
    }
}
