/*
 * Declares the untyped delegate signatures for creating objects, running static setup, adding to
 * collections or dictionaries, boxing, parsing from a string and reading or writing a member; all
 * values pass as object, so callers cast.
 */
namespace CylaRex.CylaRex_XamlTypeInfo
{
    using System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.Maui.Controls.Xaml;
    using global::CylaRex;

internal delegate object Activator();
internal delegate void StaticInitializer();
internal delegate void AddToCollection(object instance, object item);
/// <summary>
/// Key and item are separate object arguments, so one signature fits any dictionary.
/// </summary>
internal delegate void AddToDictionary(object instance, object key, object item);
internal delegate object BoxInstanceMethod(object instance);

internal delegate object CreateFromStringMethod(string args);

internal delegate object Getter(object instance);
internal delegate void Setter(object instance, object value);
}
