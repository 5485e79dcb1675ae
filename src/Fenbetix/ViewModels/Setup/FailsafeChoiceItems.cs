using System.Collections.Generic;
using System.Linq;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

/// Maps the pure-Core choice table onto the selector's item type.
internal static class FailsafeChoiceItems
{
    public static IReadOnlyList<SetupChoiceItem> For(FailsafeKind kind, int? revision)
    {
        // Materialized eagerly, so the selector gets a fixed snapshot, in the order Options
        // yields.
        return [.. FailsafeChoices.Options(kind, revision).Select(static o => new SetupChoiceItem(o.Value, o.Label, o.DisplayText))];
    }
}
