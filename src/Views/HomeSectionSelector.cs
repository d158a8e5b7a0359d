/*
 * Chooses a data template for each home section from its Kind string.
 */
using Microsoft.Maui.Controls;

namespace CylaRex.Views;

public sealed class HomeSectionSelector : DataTemplateSelector
{
    public DataTemplate? Circuit { get; set; }
    public DataTemplate? Book { get; set; }
    public DataTemplate? Blueprint { get; set; }

    /// <summary>
    /// Anything else, including a null Kind or an item that is not a HomeSection, falls back to
    /// Circuit, which may be unset.
    /// </summary>
    protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
        => (item as HomeSection)?.Kind switch
        {
            "datasheet" => Book,
            "blueprint" => Blueprint,
            _ => Circuit
        };
}
