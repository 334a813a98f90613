/*
 * Reports whether modern standby is supported as one collected item, reading the status through a
 * helper on every collection call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins;

public partial class PowerManagementCollector
{
    #region Collect Methods

    [CollectionMethod]
    private List<CollectionDatatypeItem<ModernStandbySupportStatus>> CollectModernStandbyState(
        ItemId itemId,
        CancellationToken _)
    {
        // Only AllInstances or Any is supported for this datatype
        if (itemId.IsSpecific)
        {
            // Any specific item id is rejected, even "MsbAcpiEnabled", so callers must ask with
            // AllInstances or Any.
            throw new UnsupportedItemIdException($"itemId is not supported in this {nameof(CollectModernStandbyState)}");
        }

        // Nothing is cached here: each call yields a single fresh item keyed "MsbAcpiEnabled" and
        // stamped with the current UTC time.
        return
        [
            new CollectionDatatypeItem<ModernStandbySupportStatus>(
                new ModernStandbySupportStatus
                {
                    MsbAcpiEnabled = ModernStandbyStateHelper.GetCurrentModernStandbySupportStatus(_log),
                },
                new ItemId("MsbAcpiEnabled"),
                DateTime.UtcNow),
        ];
    }

    #endregion
}
