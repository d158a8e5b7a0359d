/*
 * Finds an element's nearest ancestor page, or null when none exists or it has no handler.
 */
using Microsoft.Maui.Controls;

namespace CylaRex.CaldeLix;

internal static class ElementPageExtensions
{
    public static Page GetParentPage(this Element element)
    {
        for (var p = element.Parent; p is not null; p = p.Parent)
            if (p is Page page)
                return page.Handler is null ? null : page;
        return null;
    }
}
