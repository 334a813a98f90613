using System;
using System.Collections.Generic;
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// A power plan as it was retrieved.
/// </summary>
internal sealed record RetrievedPowerPlan(PowerPlan Plan, string InstanceId, DateTimeOffset CollectionTime);

/// <summary>
/// The retriever of power plans.
/// </summary>
internal interface IPowerPlanRetriever
{
    /// <summary>
    /// All power plans, or null where they can't be retrieved.
    /// </summary>
    IReadOnlyList<RetrievedPowerPlan>? GetAllPlans();
}
