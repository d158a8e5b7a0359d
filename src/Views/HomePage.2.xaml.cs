/*
 * Supplies the page's compiled bindings: each static method builds a strongly typed binding that
 * reads one property of a HomeSection, HomeTile or ChipPair for whatever view property asks for
 * it. A read goes through a direct property getter lambda. Change tracking comes from one handler
 * that names the property, so only a PropertyChanged for that exact name on the source object
 * refreshes the value. Data moves from a HomeSection (header fields, accent and its Pairs
 * collection) to each ChipPair (First, Second, FirstSpan, HasSecond), and from there to HomeTile
 * fields. Only the two Subtitle bindings carry a setter; the rest never write to their source. The
 * methods hold no state, each call returns a new binding object, and the directive below turns off
 * warnings for the whole file.
 */
#pragma warning disable



namespace CylaRex.Views
{
    public partial class HomePage : global::Microsoft.Maui.Controls.ContentPage
    {
        
        /// <summary>
        /// Reads HomeSection.Glyph as a string. The true in the returned pair marks every read as
        /// successful, so a null Glyph reaches the target as null. A later change is picked up only
        /// when the section raises PropertyChanged named "Glyph".
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_0(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, string>(
                getter: static _source => (_source.Glyph, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Glyph"), 
                });
        
        /// <summary>
        /// Yields the section's Accent color. Because the setter is null, nothing the view does can
        /// write a color back into HomeSection. Through the handler that returns the section
        /// itself, the binding listens only for "Accent" change notices.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_1(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.Accent, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Accent"), 
                });
        
        /// <summary>
        /// Supplies HomeSection.Title as a string. Renaming Title means changing both the getter
        /// lambda and the "Title" string in the handler. If they disagree, the first read is still
        /// right but later changes are ignored.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_2(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, string>(
                getter: static _source => (_source.Title, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Title"), 
                });
        
        /// <summary>
        /// Second Accent binding over HomeSection, identical to C_1. Each call returns a fresh
        /// TypedBinding, so every view property that shows the accent gets its own binding object
        /// instead of sharing one.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_3(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.Accent, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Accent"), 
                });
        
        /// <summary>
        /// Reads HomeSection.Code. The getter dereferences the section directly, and the first type
        /// argument fixes HomeSection as the expected source type at compile time.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_4(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, string>(
                getter: static _source => (_source.Code, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Code"), 
                });
        
        /// <summary>
        /// The first binding whose source is a HomeTile, delivering HeroZ as an int. If the type of
        /// HeroZ changes, the second type argument here has to change with it, or the getter no
        /// longer compiles.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_5(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, int>(
                getter: static _source => (_source.HeroZ, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "HeroZ"), 
                });
        
        /// <summary>
        /// Delivers HeroScale as a double. Since the source type is HomeTile rather than
        /// HomeSection, this binding and the tile bindings after it only resolve where the binding
        /// context is a single HomeTile.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_6(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, double>(
                getter: static _source => (_source.HeroScale, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "HeroScale"), 
                });
        
        /// <summary>
        /// Reads HeroLift, also a double. C_5, C_6 and this binding each refresh only on their own
        /// "HeroZ", "HeroScale" or "HeroLift" notice. Raising "Hero" alone therefore leaves these
        /// three values stale unless the tile also raises their names.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_7(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, double>(
                getter: static _source => (_source.HeroLift, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "HeroLift"), 
                });
        
        /// <summary>
        /// Reads the tile's Route string. The binding only carries data toward the view: whatever
        /// consumes the route receives it, but the view has no way to change which route a tile
        /// holds.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_8(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Route, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Route"), 
                });
        
        /// <summary>
        /// Reads the Hero flag as a bool. This binding and the four after it are identical Hero
        /// bindings, one for each view property that depends on the flag. All five refresh together
        /// when the tile raises "Hero".
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_9(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.Hero, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Hero"), 
                });
        
        /// <summary>
        /// Same Hero read as C_9. Because the success flag is always true, a false Hero still
        /// counts as a successful read, so the target receives false and not a fallback.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_10(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.Hero, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Hero"), 
                });
        
        /// <summary>
        /// Third Hero binding. Like the others, it listens only on the tile itself. When a pair
        /// swaps in a different tile object, the change is followed by the binding that reads the
        /// pair's First or Second, not by this one.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_11(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.Hero, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Hero"), 
                });
        
        /// <summary>
        /// Fourth identical Hero binding. The getter is a static lambda and captures no page state,
        /// so its result depends only on the tile passed in.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_12(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.Hero, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Hero"), 
                });
        
        /// <summary>
        /// Fifth Hero binding. None of the five share an instance, so if one view property should
        /// stop depending on Hero, only its own method needs to change.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_13(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.Hero, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Hero"), 
                });
        
        /// <summary>
        /// Reads the tile's Glyph as a string. C_0 reads a Glyph property of the same name, but
        /// from HomeSection, so each binding is tied to the source type it was built for.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_14(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Glyph, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Glyph"), 
                });
        
        /// <summary>
        /// Reads the tile's IconInk color. The getter receives the source already typed as
        /// HomeTile, so the value is read with no cast and no lookup by name.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_15(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.IconInk, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "IconInk"), 
                });
        
        /// <summary>
        /// Reads the tile's Title string. C_33 reads the same property with the same getter and
        /// handler, and both refresh on "Title" raised by the tile.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_16(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Title, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Title"), 
                });
        
        /// <summary>
        /// Reads TitleInk separately from Title, so the text and its color follow separate notices:
        /// "Title" refreshes the text and "TitleInk" refreshes the color.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_17(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.TitleInk, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "TitleInk"), 
                });
        
        /// <summary>
        /// Reads the Badge string. It pairs with HasBadge in C_19, but the two are separate
        /// bindings. A change to Badge refreshes the text and leaves HasBadge as it was unless the
        /// tile also raises "HasBadge".
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_18(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Badge, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Badge"), 
                });
        
        /// <summary>
        /// Reads HasBadge as a bool. The getter only reads the property, so whatever ties HasBadge
        /// to the Badge text is decided by HomeTile's own property and not by this binding.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_19(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, bool>(
                getter: static _source => (_source.HasBadge, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "HasBadge"), 
                });
        
        /// <summary>
        /// Reads the Subtitle string. This binding also has a setter: when the target pushes a
        /// value back, the lambda assigns it to HomeTile.Subtitle. Whether a push happens depends
        /// on the binding mode chosen where the binding is applied.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_20(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Subtitle, true),
                setter: (_source, value) => _source.Subtitle = value,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Subtitle"), 
                });
        
        /// <summary>
        /// Reads the tile's SilkInk color; C_23 reads it the same way. Both refresh on the single
        /// "SilkInk" notice, so one property change updates every place that uses it.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_21(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.SilkInk, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "SilkInk"), 
                });
        
        /// <summary>
        /// Reads the ChipRef string from the tile. It never writes back to the tile, and only a
        /// "ChipRef" notice on the tile refreshes it.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_22(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.ChipRef, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "ChipRef"), 
                });
        
        /// <summary>
        /// Second SilkInk binding. It has the same getter and handler as C_21 but is a separate
        /// object, so it can be applied to another view property on its own.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_23(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.SilkInk, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "SilkInk"), 
                });
        
        /// <summary>
        /// Switches the source type to ChipPair and reads FirstSpan as an int directly from the
        /// pair. Whatever sets FirstSpan lies in ChipPair and not here, and only a "FirstSpan"
        /// notice on the pair refreshes it.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_24(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.ChipPair, int>(
                getter: static _source => (_source.FirstSpan, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>(
                        static _source => _source,
                        "FirstSpan"), 
                });
        
        /// <summary>
        /// Returns the pair's First HomeTile object itself, not one of its fields. A "First" notice
        /// replaces the whole tile value, while changes to fields inside the tile arrive through
        /// the tile-level bindings.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_25(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.ChipPair, global::CylaRex.ViewModels.HomeTile>(
                getter: static _source => (_source.First, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>(
                        static _source => _source,
                        "First"), 
                });
        
        /// <summary>
        /// Reads HasSecond from the pair as a bool. It is a separate binding from C_27, so the view
        /// can react to the pair's own flag without testing the value of Second.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_26(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.ChipPair, bool>(
                getter: static _source => (_source.HasSecond, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>(
                        static _source => _source,
                        "HasSecond"), 
                });
        
        /// <summary>
        /// Returns the pair's Second HomeTile. The getter passes on whatever Second holds with a
        /// success flag of true, so when Second is null the target receives null and the read does
        /// not count as a failure.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_27(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.ChipPair, global::CylaRex.ViewModels.HomeTile>(
                getter: static _source => (_source.Second, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.ChipPair, object>, string>(
                        static _source => _source,
                        "Second"), 
                });
        
        /// <summary>
        /// Back on HomeSection, reading Accent again. With C_1, C_3 and C_30 it makes four Accent
        /// bindings, all refreshed by a single "Accent" change on the section.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_28(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.Accent, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Accent"), 
                });
        
        /// <summary>
        /// Delivers the section's Pairs collection. The handler watches only the "Pairs" property,
        /// so it reacts when the whole collection is replaced. Adding or removing ChipPair items is
        /// reported by the ObservableCollection's own CollectionChanged event, which this binding
        /// does not subscribe to.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_29(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, global::System.Collections.ObjectModel.ObservableCollection<global::CylaRex.ViewModels.ChipPair>>(
                getter: static _source => (_source.Pairs, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Pairs"), 
                });
        
        /// <summary>
        /// Another Accent binding over the section, built exactly like C_1, C_3 and C_28 and
        /// refreshed by the same notice.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_30(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeSection, global::Microsoft.Maui.Graphics.Color>(
                getter: static _source => (_source.Accent, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeSection, object>, string>(
                        static _source => _source,
                        "Accent"), 
                });
        
        /// <summary>
        /// Reads the tile's Route again, in the same way as C_8, for another view property. It
        /// refreshes when the tile raises "Route".
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_31(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Route, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Route"), 
                });
        
        /// <summary>
        /// Reads ChapterNum as a string rather than a number. The binding does no numeric
        /// formatting, so the text reaches the target exactly as stored on the tile.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_32(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.ChapterNum, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "ChapterNum"), 
                });
        
        /// <summary>
        /// Reads the tile's Title again, with the same getter and handler as C_16.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_33(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Title, true),
                setter: null,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Title"), 
                });
        
        /// <summary>
        /// Second Subtitle binding with a setter, identical to C_20. A value written back by its
        /// target lands in HomeTile.Subtitle. If the tile then raises "Subtitle", that value also
        /// reaches the target of C_20.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase
        C_34(
            global::Microsoft.Maui.Controls.Xaml.BindingExtension 
            extension) =>
            new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::CylaRex.ViewModels.HomeTile, string>(
                getter: static _source => (_source.Subtitle, true),
                setter: (_source, value) => _source.Subtitle = value,
                handlers: new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>[]
                {
                    new global::System.Tuple<global::System.Func<global::CylaRex.ViewModels.HomeTile, object>, string>(
                        static _source => _source,
                        "Subtitle"), 
                });
    }
}
