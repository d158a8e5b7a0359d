/*
 * Loads the light theme's colours, fonts, sizes and styles into a resource dictionary.
 */
namespace CylaRex.Resources.Styles {
    /// <summary>
    /// ArdSimThemeLight
    /// </summary>
    public partial class ArdSimThemeLight : global::Microsoft.Maui.Controls.ResourceDictionary {
        public ArdSimThemeLight() {
            // Without this call the dictionary holds none of the declared keys.
            InitializeComponent();
        }
    }
}
