/*
 * Turns taps in the builder's pickers (template cards, block and component chips, colour buttons
 * and mouth chips) into edits of the shared Body model. Each edit calls PushUndo first and then
 * redraws through RefreshChrome or RoboView.Invalidate. A block is added at once, with a default
 * size and a position worked out from the parts already there. A component is held in _pendingComp
 * while its lesson overlay shows, and FreeSpotOnBody places it when the overlay is dismissed.
 * Selecting a piece loads its values into the tool sliders while _suppress is set, and the width
 * and height handlers then write slider moves back to that piece.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Models;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class BuddyBuilderPage
{
    /// <summary>القوالب الجاهزة تتحوّل إلى روبوت كامل بنقرة.</summary>
    private void BuildTemplateChooser()
    {
        foreach (var (key, glyph, name, hint) in BuddyTemplates.Choices)
        {
            // The tap handler captures K, so each card applies its own template key.
            string K = key;
            var card = new Border
            {
                BackgroundColor = Helpers.Theme.BoardDeep,
                Stroke = Helpers.Theme.BoardRaised,
                StrokeThickness = 1.5,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(10, 12),
                Margin = new Thickness(6),
                WidthRequest = 128,
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        Helpers.Fa.Icon(glyph, 38, Helpers.Theme.Copper),
                        new Label { Text = name, TextColor = Colors.White,
                                  FontSize = 15, FontAttributes = FontAttributes.Bold,
                                  HorizontalTextAlignment = TextAlignment.Center },
                        new Label { Text = hint, TextColor = Color.FromArgb("#FFD54F"),
                                  FontSize = 11, HorizontalTextAlignment = TextAlignment.Center },
                    },
                },
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => OnTemplatePicked(K);
            card.GestureRecognizers.Add(tap);
            TemplateHost.Add(card);
        }
    }

    private void OnTemplatePicked(string key)
    {
        // The undo snapshot is taken before Apply changes Body, so undo returns to the robot as it
        // was before the template.
        PushUndo();
        BuddyTemplates.Apply(Body, key);
        TemplateOverlay.IsVisible = false;
        SoundService.PlayPop();
        RoboView.SelectedId = null;
        RefreshChrome();
    }

    // ─── Palette builders ──────────────────────────────────────
    private void BuildBlockPalette()
    {
        foreach (var (kind, part, glyph, nm, color, role) in RoboCatalog.Blocks)
        {
            // Packing the catalog entry back into one tuple hands the whole entry to OnAddBlock
            // when the chip is tapped.
            var k = (kind, part, glyph, nm, color, role);

            BlockHost.Add(PaletteChip(glyph, nm, () => OnAddBlock(k)));
        }
    }

    private void BuildComponentPalette()
    {
        foreach (var it in RoboCatalog.Components)
        {
            var t = it.Type;
            CompHost.Add(PaletteChip(RoboCatalog.Icon(t), it.NameAr, () => OnPickComponent(t)));
        }
    }

    /// <summary>شريحة صغيرة بأيقونة واسم بالخط العربي.</summary>
    private static Border PaletteChip(string glyph, string name, System.Action onTap)
    {
        var chip = new Border
        {
            HeightRequest = 44, Padding = new Thickness(12, 0),
            StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Helpers.Theme.BoardRaised,
            Content = new HorizontalStackLayout
            {
                Spacing = 7, VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = glyph, FontFamily = "FA", FontSize = 14,
                                TextColor = Helpers.Theme.Copper,
                                VerticalOptions = LayoutOptions.Center },
                    new Label { Text = name, FontFamily = "TajawalBold", FontSize = 13,
                                TextColor = Helpers.Theme.Silkscreen,
                                VerticalOptions = LayoutOptions.Center },
                },
            },
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => onTap();
        chip.GestureRecognizers.Add(tap);
        // The Normal state has no setters, so leaving PointerOver puts back the BoardRaised
        // background set above.
        VisualStateManager.SetVisualStateGroups(chip, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState { Name = "PointerOver", Setters =
                    { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Helpers.Theme.TraceLine } } },
                },
            },
        });
        return chip;
    }

    // ─── Color chooser ─────────────────────────────────────────
    private void BuildColors()
    {
        foreach (var hex in RoboCatalog.Palette)
        {
            // A 34 by 34 button with corner radius 17 draws as a circle. The 3-wide border stays
            // transparent until a colour is marked.
            var b = new Button
            {
                BackgroundColor = Color.FromArgb(hex),
                CornerRadius = 17, WidthRequest = 34, HeightRequest = 34,
                BorderColor = Colors.Transparent,
                BorderWidth = 3,
            };
            string h = hex;
            b.Clicked += (_, _) => OnPickColor(h);
            // Each button is stored next to its hex string, so the selected colour can be found by
            // matching the string.
            _colorBtns.Add((hex, b));
            ColorHost.Add(b);
        }
    }

    // ─── Face (mouth) chooser ──────────────────────────────────
    private void BuildMouths()
    {
        foreach (var (key, glyph, fa) in RoboCatalog.Mouths)
        {
            string k = key;
            var a11yLabel = new Label
            {
                Text = glyph,
                FontFamily = "FA",
                FontSize = 20.4,
                TextColor = Helpers.Theme.Copper,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            var chip = new Border
            {
                WidthRequest = 40, HeightRequest = 40,
                StrokeThickness = 2,
                Stroke = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Helpers.Theme.BoardRaised,
                Content = a11yLabel,
            };

            // The chip shows only an icon glyph, so the name from the catalog becomes both its
            // screen-reader description and its tooltip.
            Microsoft.Maui.Controls.SemanticProperties.SetDescription(chip, fa);
            ToolTipProperties.SetText(chip, fa);
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => OnPickMouth(k);
            chip.GestureRecognizers.Add(tap);
            _mouthChips.Add((k, chip));
            MouthHost.Add(chip);
        }
    }

    /// <summary>
    /// A null key counts as "happy", the variant that OnAddBlock gives new mouths. Only chips whose
    /// key matches get the copper outline, and every other chip is reset to transparent.
    /// </summary>
    private void HighlightMouth(string? key)
    {
        foreach (var (k, c) in _mouthChips)

            c.Stroke = k == (key ?? "happy") ? Helpers.Theme.Copper
                                             : Colors.Transparent;
    }

    private void OnPickMouth(string key)
    {
        var part = SelPart;

        // Nothing happens unless the selection is a mouth part. A null SelPart gives a null Role
        // and fails the check. Picking the variant it already has also returns before PushUndo, so
        // repeat taps add no undo entries.
        if (part?.Role != "mouth" || part.Variant == key) return;

        PushUndo();
        part.Variant = key;
        HighlightMouth(key);
        SoundService.PlayPop();
        RoboView.Invalidate();
    }

    private void OnAddBlock(
        (RoboCatalog.Block kind, PartType part, string glyph, string name,
         string color, string role) b)
    {
        // Sensible first size.
        var (dw, dh) = b.kind switch
        {
            RoboCatalog.Block.Head       => (12f, 11f),
            RoboCatalog.Block.Panel      => (18f, 4f),
            RoboCatalog.Block.Wheel      => (9f, 9f),
            RoboCatalog.Block.Bar        => (22f, 3.5f),
            RoboCatalog.Block.Mouth      => (6f, 2.7f),
            RoboCatalog.Block.Helmet     => (10f, 10f),
            RoboCatalog.Block.Chest      => (12f, 12f),
            RoboCatalog.Block.Limb       => (3f, 7f),
            RoboCatalog.Block.Joint      => (3.5f, 3.5f),
            RoboCatalog.Block.Hand       => (4.6f, 6.2f),
            RoboCatalog.Block.Foot       => (4.8f, 2.6f),
            _                      => (14f, 14f),
        };

        float w = dw, h = dh;
        // The first part sits at the origin. Each later block goes 3 units to the right of the
        // rightmost edge. For example, one part at X=0 with W=12 has its edge at 6, so a new
        // 18-wide panel gets x = 6 + 3 + 9 = 18.
        float x = Body.Parts.Count == 0
            ? 0f
            : Body.Parts.Max(p => p.X + p.W / 2f) + 3f + w / 2f;
        float y = 0f;

        if (b.kind == RoboCatalog.Block.Wheel && Body.Parts.Count > 0)
        {
            // A wheel goes on the part with the lowest Z, and ties go to the part whose right edge
            // is furthest right. The wheel's centre is placed on that right edge, half a unit
            // beyond the part's Y - D/2 face.
            var last = Body.Parts.OrderBy(p => p.Z).ThenByDescending(p => p.X + p.W / 2f).First();
            x = last.X + last.W / 2f;
            y = last.Y - last.D / 2f - 0.5f;
        }

        float z = 0f, d = 8f;

        if (b.kind == RoboCatalog.Block.Mouth)
        {
            // The part treated as the head is the non-mouth part whose top (Z + H) is highest. For
            // a head with W=12, H=11, Z=0, Y=0 and D=8, this gives w=6, h=2.7, z = 3.08 - 1.35 =
            // 1.73 and y = -4. If there is no such part, the mouth is 6 by 2.7 at the x found
            // above.
            var head = Body.Parts.Where(p => p.Role != "mouth").OrderByDescending(p => p.Z + p.H).FirstOrDefault();
            // فم طبقة رقيقة على الوجه بنصف عرض الرأس.
            w = head == null ? 6f : Math.Clamp(head.W * 0.5f, 2.5f, 12f);
            h = w * 0.45f;  d = 1f;
            x = head?.X ?? x;
            z = head == null ? 0f : head.Z + head.H * 0.28f - h / 2f;
            y = head == null ? 0f : head.Y - head.D / 2f;
        }
        // Depth is capped at 3.5. A limb (w 3) gets depth 3, and a hand (w 4.6) gets 3.5.
        if (b.kind is RoboCatalog.Block.Limb or RoboCatalog.Block.Joint or RoboCatalog.Block.Hand) d = Math.Min(w, 3.5f);
        if (b.kind == RoboCatalog.Block.Helmet) d = w * 1.15f;    // عمق أكبر من العرض
        // This replaces the height from the table, so the 12 there only sets a chest's width.
        if (b.kind == RoboCatalog.Block.Chest) h = 9.5f;
        if (b.kind == RoboCatalog.Block.Foot) d = 7.5f;

        var p = new StructurePart
        {
            Type = b.part,
            X = x, Y = y, Z = z,
            W = w, D = d, H = h,
            ColorHex = b.color,
            Role = b.role,
            Variant = b.kind == RoboCatalog.Block.Mouth ? "happy" : null,
        };
        // The snapshot is taken before Add, so undo removes the new part. Selecting it and calling
        // OnSelectionChanged then loads its values into the tool sliders.
        PushUndo();
        Body.Parts.Add(p);
        RoboView.SelectedId = p.Id;
        OnSelectionChanged(p.Id, isPart: true);
        RefreshChrome();
    }

    private void OnPickComponent(MountType t)
    {
        var info = RoboCatalog.Get(t);

        // Show the lesson first; the component is added when it is dismissed.
        LessonEmoji.Text = RoboCatalog.Icon(t);
        LessonReal.Text  = info.RealNameAr;
        LessonText1.Text = info.LessonLine1;
        LessonText2.Text = info.LessonLine2;
        _pendingComp = t;
        // The component is only remembered here. A second pick before dismissal overwrites
        // _pendingComp, so only the last pick is added.
        LessonOverlay.IsVisible = true;
        // النطق دون انتظار.
        NarrationService.PlayLineAsync($"lesson_{t}", info.LessonLine1 + " " + info.LessonLine2);
    }

    private void OnLessonDismiss(object? sender, System.EventArgs e)
    {
        // The overlay is hidden on every dismissal, even when no component is pending.
        LessonOverlay.IsVisible = false;

        if (_pendingComp is not MountType t) return;

        PushUndo();
        // FreeSpotOnBody leaves c out of the taken list, because c is already counted in
        // Body.Components.
        var c = Body.AddComponent(t);

        // Put it in free space instead of piling on an existing component.
        var p = FreeSpotOnBody(c);
        c.X = p.x;
        c.Z = p.z;
        // Clearing the pending type stops a later dismissal from adding the same component again.
        _pendingComp = null;
        RoboView.SelectedId = c.Id;
        OnSelectionChanged(c.Id, isPart: false);
        RefreshChrome();
        SoundService.PlayPop();
        NarrationService.SpeakAsync(RoboCatalog.InstallLine(t));
    }

    /// <summary>Choose a free spot on the largest body part instead of doubling up an existing component.</summary>
    private (float x, float z) FreeSpotOnBody(MountedComponent c)
    {
        // Largest body part that is neither a mouth nor a wheel.
        var core = Body.Parts
            .Where(p => p.Role is not ("mouth" or "wheel"))
            .OrderByDescending(p => p.W * p.H)
            .FirstOrDefault();

        // With no usable body part, components fill a row of five slots 8 apart at height 14.
        // Counts 1 to 5 give x = -16, -8, 0, 8 and 16, and the sixth component returns to -16.
        if (core == null) return (((Body.Components.Count - 1) % 5 - 2) * 8f, 14f);

        // Avoid placing the new component at the exact location of an existing one.
        var taken = Body.Components.Where(o => o != c).ToList();

        (float x, float z)? fb = null;

        // Candidate heights: upper, lower, middle; at each one centre, left, right.
        foreach (float hh in new[] { 0.84f, 0.20f, 0.5f })
            foreach (float ss in new[] { 0f, -0.28f, 0.28f })
            {
                // There are nine candidates: heights at 0.84, 0.20 and 0.5 of the part's height,
                // each tried at the centre, then 28% left, then 28% right. For a core with X=0,
                // W=20, Z=0 and H=10, the first candidate is (0, 8.4).
                float x = core.X + ss * core.W;
                float z = core.Z + hh * core.H;
                // The first candidate (upper centre) is kept as the fallback used when all nine
                // are blocked.
                fb ??= (x, z);
                // A spot is free when every other component is more than 3.5 away in X or more
                // than 2.5 away in Z.
                if (taken.All(o => MathF.Abs(o.X - x) > 3.5f
                                || MathF.Abs(o.Z - z) > 2.5f))
                    return (x, z);
            }
        return fb!.Value;   // شبكة مكتظة — ضعها فوق المركز
    }

    // ─── Selection & tools ─────────────────────────────────────
    private void OnSelectionChanged(string? id, bool isPart)
    {
        // With no selection, only the drawer's visibility is updated, and the slider values stay
        // as they were.
        if (id == null)
        {
            RefreshToolsChrome();
            return;
        }

        WidthRow.IsVisible = HeightRow.IsVisible = true;
        TiltRow.IsVisible = TurnRow.IsVisible = isPart;   // ميلان/التفاف = قطعة جسم فقط
        ColorScroll.IsVisible = isPart;                   // لون = جزء جسم فقط

        // فمٌ محدد يُظهر خلايا الأفواه.
        var mouthSel = isPart
            ? Body.Parts.FirstOrDefault(k => k.Id == id && k.Role == "mouth")
            : null;

        MouthScroll.IsVisible = mouthSel != null;

        if (mouthSel != null) HighlightMouth(mouthSel.Variant);
        // Setting a slider's range or value raises ValueChanged. Without this flag, the handlers
        // would write clamped values back to the selection. For example, a part with W=80 would
        // shrink to 70 just by being selected.
        _suppress = true;

        float rotRad;

        if (isPart)
        {
            var p = Body.Parts.First(k => k.Id == id);
            SelLbl.Text = p.Role == "mouth" ? "فم" : "قطعة جسم";
            HighlightColor(p.ColorHex);

            // The range is set before the value, so the new value is not forced into the range
            // left by the previous selection. That could be a component's 40 to 400, which would
            // push a width of 10 up to 40.
            WidthSlider.Minimum = 3;
            WidthSlider.Maximum = 70;
            HeightSlider.Minimum = 3;
            HeightSlider.Maximum = 70;

            WidthSlider.Value  = Math.Clamp(p.W, 3f, 70f);
            HeightSlider.Value = Math.Clamp(p.H, 3f, 70f);
            // The labels show the real size cut to an integer, not the clamped slider value, so
            // W=80 reads 80 while the slider rests at 70.
            WidthValLbl.Text   = $"{(int)p.W}";
            HeightValLbl.Text  = $"{(int)p.H}";

            DepthSlider.Minimum = 2;
            DepthSlider.Maximum = 40;
            DepthSlider.Value  = Math.Clamp(p.D, 2f, 40f);
            DepthValLbl.Text   = $"{(int)p.D}";

            InsertSlider.Value = Math.Clamp(p.Y, -12f, 12f);
            InsertValLbl.Text  = InsertWord(p.Y);

            rotRad = p.RotZ;

            int tV = Deg180(p.TiltX);
            int rV = Deg180(p.TurnY);
            TiltSlider.Value = tV; TiltValLbl.Text = $"{tV}°";
            TurnSlider.Value = rV; TurnValLbl.Text = $"{rV}°";
        }
        else
        {
            var c = Body.Components.First(k => k.Id == id);
            var ci = RoboCatalog.Get(c.Type);
            SelLbl.Text = $"{ci.NameAr} · Pin {c.Pin}";

            WidthSlider.Minimum  = 40; WidthSlider.Maximum  = 400;
            HeightSlider.Minimum = 40; HeightSlider.Maximum = 400;

            // Component scale is shown as a percent from 40 to 400. SclX 1.5 shows as 150.
            WidthSlider.Value  = Math.Clamp(c.SclX * 100f, 40f, 400f);
            HeightSlider.Value = Math.Clamp(c.SclZ * 100f, 40f, 400f);
            WidthValLbl.Text   = $"{(int)(c.SclX * 100f)}%";
            HeightValLbl.Text  = $"{(int)(c.SclZ * 100f)}%";

            DepthSlider.Minimum = 40; DepthSlider.Maximum = 400;
            DepthSlider.Value  = Math.Clamp(c.SclY * 100f, 40f, 400f);
            DepthValLbl.Text   = $"{(int)(c.SclY * 100f)}%";

            InsertSlider.Value = Math.Clamp(c.Y, -12f, 12f);
            InsertValLbl.Text  = InsertWord(c.Y);
            rotRad = c.Rot;
        }

        // Radians become degrees and are folded into 0 to 360. A value of -π/2 gives -90, and then
        // (-90 % 360 + 360) % 360 = 270.
        float deg = rotRad * 180f / MathF.PI;
        deg = ((deg % 360f) + 360f) % 360f;   // أطر 0..360
        RotSlider.Value = deg;                // السليدر بالدرجات
        RotValLbl.Text  = $"{(int)deg}°";
        // The flag is cleared before the drawer refresh, so later slider moves reach the handlers
        // again.
        _suppress = false;
        RefreshToolsChrome();
    }

    // ─── Tools drawer ──────────────────────────────────────────
    private void OnToggleTools(object? sender, EventArgs e)
    {
        _toolsOpen = !_toolsOpen;
        RefreshToolsChrome();
    }

    private void RefreshToolsChrome()
    {
        // The toggle is shown only while something is selected and the robot is not playing.
        // _toolsOpen stays as it was across selections, so the drawer reopens by itself for the
        // next selected piece.
        bool open = RoboView.SelectedId != null && !_playing;
        ToolsToggleBtn.IsVisible = open;
        ToolsToggleBtn.Text = _toolsOpen ? "إغلاق" : "أدوات";

        bool show = open && _toolsOpen;
        EditPanel.IsVisible = show;

        // أزح المشهد لإفساح مكان اللوحة
        RoboView.Anim.PanX = show ? EditPanX : 0f;
        // A redraw is needed so the scene shifts by EditPanX, or back to 0, to make room for the
        // panel.
        RoboView.Invalidate();
    }

    private void OnWidthChanged(object? sender, ValueChangedEventArgs e)
    {
        // Changes made while OnSelectionChanged loads the slider values are ignored here.
        if (_suppress) return;

        if (SelPart is { } part)
        {
            part.W = (float)e.NewValue;
            WidthValLbl.Text = $"{(int)e.NewValue}";
        }
        else if (SelComp is { } c)
        {
            // For a component, the slider's percent becomes a scale factor. A value of 250 gives
            // SclX 2.5, while a part takes the raw value as W.
            c.SclX = (float)(e.NewValue / 100.0);
            WidthValLbl.Text = $"{(int)e.NewValue}%";
        }
        else return;
        RoboView.Invalidate();
    }

    private void OnHeightChanged(object? sender, ValueChangedEventArgs e)
    {
        // The height slider maps to a part's H. For a component it maps to SclZ, not SclY, so 120
        // gives SclZ 1.2. With nothing selected, it returns without redrawing.
        if (_suppress) return;

        if (SelPart is { } part)
        {
            part.H = (float)e.NewValue;
            HeightValLbl.Text = $"{(int)e.NewValue}";
        }
        else if (SelComp is { } c)
        {
            c.SclZ = (float)(e.NewValue / 100.0);
            HeightValLbl.Text = $"{(int)e.NewValue}%";
        }
        else return;
        RoboView.Invalidate();
    }
}
