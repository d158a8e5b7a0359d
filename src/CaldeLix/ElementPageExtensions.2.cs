using Microsoft.Maui.Controls;

namespace CylaRex.CaldeLix;

internal static class ElementPageExtensions
{
    // Walks up to the nearest ancestor Page and returns it only once it has a handler;
    // otherwise returns null.
    public static Page? GetParentPage(this Element element)
    {
        for (Element? current = element.Parent; current != null; current = current.Parent)
        {
            if (current is Page page)
            {
                if (page.Handler != null)
                {
                    return page;
                }
                break;
            }
        }

        return null;
    }
}
