/*
 * Looks up an interaction type's priority in a list of entries, returning
 * InteractionPriority.FallbackPriority when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mint.OpticalSystem;

public static class InteractionPriorityExtensions
{

    public static int GetPriority(this IEnumerable<InteractionPriority> priorities, string type)
    {
        // The match ignores case, so "scan" finds "SCAN". If several entries match, the first one
        // wins.
        InteractionPriority priorityEntry = priorities.FirstOrDefault(x => x.Type.ToUpperInvariant() == type.ToUpperInvariant());
        if (priorityEntry is null)
        {
            return InteractionPriority.FallbackPriority;
        }
        else
        {
            return priorityEntry.Priority;
        }
    }
}
