/*
 * Code-behind that fills this dictionary from its paired XAML theme.
 */
namespace CylaRex.Resources.Styles;

public partial class ArdSimTheme : global::Microsoft.Maui.Controls.ResourceDictionary
{
    public ArdSimTheme()
    {
        // Without this call the dictionary stays empty and theme lookups fail.
        InitializeComponent();
    }
}
