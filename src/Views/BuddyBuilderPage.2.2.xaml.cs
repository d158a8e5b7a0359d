/*
 * Builds the robot builder's pickers (template cards, body-block and component chips, colour
 * buttons, mouth chips) and handles their taps, then keeps the edit panel's sliders in step with
 * the selected part or component. Tap handlers call PushUndo before they change Body, then update
 * RoboView's selection and redraw through RefreshChrome or RoboView.Invalidate. A component is not
 * added when its chip is tapped: the type waits in _pendingComp while a lesson overlay is shown,
 * and OnLessonDismiss adds it. OnSelectionChanged writes slider values while _suppress is set, so
 * the width and height handlers below leave the model alone during that refresh.
 */
using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class BuddyBuilderPage
{
    // ── أدوات الروبوت/البادي ──────────────────────────────────────────
    void BuildTemplateChooser()
    {
        // Each template choice becomes a fixed-width card showing its icon, name and tag, and
        // tapping the card passes the choice's key to OnTemplatePicked.
        foreach (var k in BuddyTemplates.Choices)
        {
            var cap = k.Key;
            var card = new Border
            {
                BackgroundColor = Theme.BoardDeep,
                Stroke = Theme.BoardRaised,
                StrokeThickness = 1.5,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(10, 12),
                Margin = new Thickness(6),
                WidthRequest = 128
            };
            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Children.Add(Fa.Icon(k.Icon, 38, Theme.Copper));
            stack.Children.Add(new Label
            {
                Text = k.Name,
                TextColor = Colors.White,
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            });
            stack.Children.Add(new Label
            {
                Text = k.Tag,
                TextColor = Color.FromArgb("#FFD54F"),
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center
            });
            card.Content = stack;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => OnTemplatePicked(cap);
            card.GestureRecognizers.Add(tap);
            TemplateHost.Add(card);
        }
    }

    void OnTemplatePicked(string key)
    {
        // The undo snapshot is taken before BuddyTemplates.Apply changes Body, so the whole
        // template change can be undone in one step.
        PushUndo();
        BuddyTemplates.Apply(Body, key);
        TemplateOverlay.IsVisible = false;
        SoundService.PlayPop();
        // The selection is cleared before RefreshChrome redraws the page chrome.
        RoboView.SelectedId = null;
        RefreshChrome();
    }

    void BuildBlockPalette()
    {
        // The whole catalog entry is captured and passed to OnAddBlock, which reads its Kind,
        // Type, Color and Role.
        foreach (var b in RoboCatalog.Blocks)
        {
            var cap = b;
            BlockHost.Add(PaletteChip(b.Glyph, b.Name, () => OnAddBlock(cap)));
        }
    }

    void BuildComponentPalette()
    {
        // Component chips only open the lesson overlay through OnPickComponent; nothing is added
        // to Body at this point.
        foreach (var c in RoboCatalog.Components)
        {
            var cap = c.Type;
            CompHost.Add(PaletteChip(RoboCatalog.Icon(c.Type), c.NameAr,
                () => OnPickComponent(cap)));
        }
    }

    static Border PaletteChip(string glyph, string name, Action onTap)
    {
        // Shared chip builder for both palettes: the glyph uses the FA icon font, the name uses
        // TajawalBold, and a tap runs the given action.
        var chip = new Border
        {
            HeightRequest = 44,
            Padding = new Thickness(12, 0),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Theme.BoardRaised
        };
        var stack = new HorizontalStackLayout { Spacing = 7, VerticalOptions = LayoutOptions.Center };
        stack.Children.Add(new Label
        {
            Text = glyph, FontFamily = "FA", FontSize = 14, TextColor = Theme.Copper,
            VerticalOptions = LayoutOptions.Center
        });
        stack.Children.Add(new Label
        {
            Text = name, FontFamily = "TajawalBold", FontSize = 13, TextColor = Theme.Silkscreen,
            VerticalOptions = LayoutOptions.Center
        });
        chip.Content = stack;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => onTap();
        chip.GestureRecognizers.Add(tap);
        // تمييز عند مرور المؤشر
        VisualStateManager.SetVisualStateGroups(chip, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                // The group is named CommonStates with Normal and PointerOver states, which is
                // what MAUI's visual state manager uses for hover, and the empty Normal state
                // returns the background to BoardRaised.
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "PointerOver",
                        Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Theme.TraceLine } }
                    }
                }
            }
        });
        return chip;
    }

    // ── لون عام ─────────────────────────────────────────────────────
    void BuildColors()
    {
        foreach (var hex in RoboCatalog.Palette)
        {
            // CornerRadius 17 is half of the 34-unit size, so the button is a circle, and the
            // transparent 3-unit border keeps its space if the border is coloured later.
            var btn = new Button
            {
                BackgroundColor = Color.FromArgb(hex),
                CornerRadius = 17,
                WidthRequest = 34, HeightRequest = 34,
                BorderColor = Colors.Transparent, BorderWidth = 3
            };
            var cap = hex;
            btn.Clicked += (_, _) => OnPickColor(cap);
            _colorBtns.Add((hex, btn));
            ColorHost.Add(btn);
        }
    }

    void BuildMouths()
    {
        foreach (var (key, glyph, name) in RoboCatalog.Mouths)
        {
            var chip = new Border
            {
                WidthRequest = 40, HeightRequest = 40,
                StrokeThickness = 2, Stroke = Colors.Transparent,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                BackgroundColor = Theme.BoardRaised,
                Content = new Label
                {
                    Text = glyph, FontFamily = "FA", FontSize = 20.4, TextColor = Theme.Copper,
                    HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
                }
            };
            // The mouth's name is used for both the screen reader description and the tooltip,
            // because the chip shows only a glyph.
            SemanticProperties.SetDescription(chip, name);
            ToolTipProperties.SetText(chip, name);
            var cap = key;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => OnPickMouth(cap);
            chip.GestureRecognizers.Add(tap);
            _mouthChips.Add((key, chip));
            MouthHost.Add(chip);
        }
    }

    void HighlightMouth(string? key)
    {
        // A null variant counts as "happy", the variant OnAddBlock gives new mouths, so exactly
        // the chip whose key matches gets the copper stroke.
        foreach (var (k, b) in _mouthChips)
            b.Stroke = k == (key ?? "happy") ? Theme.Copper : Colors.Transparent;
    }

    void OnPickMouth(string key)
    {
        var part = SelPart;
        // Returns early if the selection is not a mouth or already has this variant, so a repeat
        // tap adds no undo entry.
        if (part?.Role != "mouth" || part.Variant == key) return;
        PushUndo();
        part.Variant = key;
        HighlightMouth(key);
        SoundService.PlayPop();
        RoboView.Invalidate();
    }

    // ── إضافة قطعة جسم ───────────────────────────────────────────────
    void OnAddBlock((RoboCatalog.Block Kind, PartType Type, string Glyph, string Name, string Color, string Role) b)
    {
        (float w, float h) = b.Kind switch
        {
            RoboCatalog.Block.Head => (12, 11),
            RoboCatalog.Block.Panel => (18, 4),
            RoboCatalog.Block.Wheel => (9, 9),
            RoboCatalog.Block.Bar => (22, 3.5f),
            RoboCatalog.Block.Mouth => (6, 2.7f),
            RoboCatalog.Block.Helmet => (10, 10),
            RoboCatalog.Block.Chest => (12, 12),
            RoboCatalog.Block.Limb => (3, 7),
            RoboCatalog.Block.Joint => (3.5f, 3.5f),
            RoboCatalog.Block.Hand => (4.6f, 6.2f),
            RoboCatalog.Block.Foot => (4.8f, 2.6f),
            _ => (14, 14)
        };
        // New parts go to the right of the rightmost edge with a 3-unit gap. Example: a rightmost
        // edge at 10 and a new width of 12 give x = 10 + 3 + 6 = 19. An empty body starts at the
        // origin.
        float x = Body.Parts.Count == 0
            ? 0
            : Body.Parts.Max(p => p.X + p.W / 2) + 3 + w / 2;
        float y = 0f;

        // Wheels instead centre on the part with the lowest Z (the rightmost one if several tie)
        // and sit 0.5 beyond its lower-y face. Z stays 0.
        if (b.Kind == RoboCatalog.Block.Wheel && Body.Parts.Count > 0)
        {
            // الدواليب أسفل الجسم (z الأدنى)
            var lowest = Body.Parts.OrderBy(p => p.Z).ThenByDescending(p => p.X + p.W / 2).First();
            x = lowest.X + lowest.W / 2;
            y = lowest.Y - lowest.D / 2 - 0.5f; // ظهر القطعة
        }

        float z = 0f;
        // الفم: فوق الوجه (عاليًا) ويضبط عرضه على عرض وجه الروبوت، داخل
        // جسم الروبوت (عمق صغير) — يلصق بواجهة الوجه (واجهة y الدنيا).
        float depth = 8;
        // The mouth is placed on the part with the highest top (Z + H), ignoring other mouths.
        // Example: a head 12 wide and 11 high at Z 0 gives w 6, h 2.7 and z = 3.08 − 1.35 = 1.73,
        // about 28% up the head. With no head it is 6 wide at y 0, z 0, and x keeps its computed
        // value.
        if (b.Kind == RoboCatalog.Block.Mouth)
        {
            var head = Body.Parts.Where(p => p.Role != "mouth")
                .OrderByDescending(p => p.Z + p.H).FirstOrDefault();
            w = head == null ? 6 : Math.Clamp(head.W * 0.5f, 2.5f, 12);
            h = w * 0.45f;
            depth = 1f;                                   // نحيف = مسطح فوق الوجه
            x = head?.X ?? x;
            z = head == null ? 0 : head.Z + head.H * 0.28f - h / 2;
            y = head == null ? 0 : head.Y - head.D / 2;
        }

        // Depth defaults to 8. Limbs, joints and hands are capped at 3.5 (a 3-wide limb gets 3), a
        // helmet gets 1.15 × width (11.5 for the default 10), a chest gets 9.5 and a foot gets
        // 7.5.
        if (b.Kind is RoboCatalog.Block.Limb or RoboCatalog.Block.Joint or RoboCatalog.Block.Hand)
            depth = Math.Min(w, 3.5f);
        if (b.Kind == RoboCatalog.Block.Helmet) depth = w * 1.15f;
        if (b.Kind == RoboCatalog.Block.Chest) depth = 9.5f;
        if (b.Kind == RoboCatalog.Block.Foot) depth = 7.5f;          // قدم = مستطيل أمامي
        // Only mouths get a Variant, which starts as "happy" to match HighlightMouth's default.
        var part = new StructurePart
        {
            Type = b.Type,
            X = x, Y = y, Z = z,
            W = w, D = depth, H = h, ColorHex = b.Color, Role = b.Role,
            Variant = b.Kind == RoboCatalog.Block.Mouth ? "happy" : null
        };
        // The undo snapshot is taken before the add. The new part is then selected and its values
        // are loaded into the sliders with isPart set to true.
        PushUndo();
        Body.Parts.Add(part);
        RoboView.SelectedId = part.Id;
        OnSelectionChanged(part.Id, true);
        RefreshChrome();
    }

    // ── إضافة عنصر كهربائي → شاشة الدرس أولاً ───────────────────────
    void OnPickComponent(MountType t)
    {
        // The lesson overlay's fields are filled from the catalog entry, and the type is stored in
        // _pendingComp so OnLessonDismiss knows what to add.
        var info = RoboCatalog.Get(t);
        LessonEmoji.Text = RoboCatalog.Icon(t);
        LessonReal.Text = info.RealNameAr;
        LessonText1.Text = info.LessonLine1;
        LessonText2.Text = info.LessonLine2;
        _pendingComp = t;
        LessonOverlay.IsVisible = true;
        // The narration call is not awaited, so the overlay appears while the line plays.
        NarrationService.PlayLineAsync($"lesson_{t}", info.LessonLine1 + " " + info.LessonLine2);
    }

    void OnLessonDismiss(object? sender, EventArgs e)
    {
        LessonOverlay.IsVisible = false;
        // The overlay is always hidden, but a component is added only if one is pending. Clearing
        // _pendingComp afterwards keeps a second dismiss from adding it twice.
        if (_pendingComp is not { } t) return;
        PushUndo();
        var added = Body.AddComponent(t);
        (added.X, added.Z) = FreeSpotOnBody(added);
        _pendingComp = null;
        RoboView.SelectedId = added.Id;
        OnSelectionChanged(added.Id, false);
        RefreshChrome();
        SoundService.PlayPop();
        NarrationService.SpeakAsync(RoboCatalog.InstallLine(t));
    }

    // موضع تركيب داخل جسم الروبوت (ليس خارجه):
    // أعلى الواجهة أولًا، ثم أسفلها، ثم الوسط — دون تداخل مع عناصر أخرى.
    (float x, float z) FreeSpotOnBody(MountedComponent c)
    {
        // The front is the non-mouth, non-wheel part with the largest W × H area.
        var front = Body.Parts.Where(p => p.Role != "mouth" && p.Role != "wheel")
            .OrderByDescending(p => p.W * p.H).FirstOrDefault();
        // With no such part, components are spaced in rows of five along x, 8 apart. The new
        // component is already counted, so counts 1, 3 and 6 give x = −16, 0 and −16.
        if (front == null) return (((Body.Components.Count - 1) % 5 - 2) * 8f, 14f);
        // The new component is left out so its own position does not block the spot.
        var others = Body.Components.Where(o => o != c).ToList();
        // Nine spots are tried: the heights 84%, 20% and 50% up the front, and at each height the
        // centre, then 28% of the width to the left and right. A spot is free when every other
        // component is more than 3.5 away in x or more than 2.5 away in z.
        foreach (float zf in new float[] { 0.84f, 0.2f, 0.5f })
        foreach (float xf in new float[] { 0f, -0.28f, 0.28f })
        {
            float x = front.X + xf * front.W, z = front.Z + zf * front.H;
            if (others.All(o => MathF.Abs(o.X - x) > 3.5f || MathF.Abs(o.Z - z) > 2.5f))
                return (x, z);
        }
        // If all nine spots are taken, the first spot is used even though it overlaps.
        return (front.X, front.Z + 0.84f * front.H);
    }

    // ── التحرير ──────────────────────────────────────────────────────
    void OnSelectionChanged(string? id, bool isPart)
    {
        // A null id only refreshes the tools button and panel, and leaves the rows as they were.
        if (id == null) { RefreshToolsChrome(); return; }
        WidthRow.IsVisible = HeightRow.IsVisible = true;
        TiltRow.IsVisible = TurnRow.IsVisible = isPart;
        ColorScroll.IsVisible = isPart;
        // شريط أشكال الفم يظهر عند تحديد فم
        var part = isPart ? Body.Parts.FirstOrDefault(k => k.Id == id && k.Role == "mouth") : null;
        MouthScroll.IsVisible = part != null;
        if (part != null) HighlightMouth(part.Variant);
        // The slider minimums and maximums are set before the values, so values are clamped to the
        // new range. Any change this causes happens while _suppress is set and is ignored by the
        // handlers.
        _suppress = true;
        float rz;
        if (isPart)
        {
            var p = Body.Parts.First(k => k.Id == id);
            SelLbl.Text = p.Role == "mouth" ? "فم" : "قطعة جسم";
            HighlightColor(p.ColorHex);
            WidthSlider.Minimum = 3; WidthSlider.Maximum = 70; HeightSlider.Minimum = 3; HeightSlider.Maximum = 70;
            WidthSlider.Value = Math.Clamp(p.W, 3, 70);
            HeightSlider.Value = Math.Clamp(p.H, 3, 70);
            // The labels show the true size even when the slider is clamped. A width of 80 sets
            // the slider to 70 but shows "80".
            WidthValLbl.Text = $"{(int)p.W}";
            HeightValLbl.Text = $"{(int)p.H}";
            DepthSlider.Minimum = 2; DepthSlider.Maximum = 40;
            DepthSlider.Value = Math.Clamp(p.D, 2, 40);
            DepthValLbl.Text = $"{(int)p.D}";
            InsertSlider.Value = Math.Clamp(p.Y, -12, 12);
            InsertValLbl.Text = InsertWord(p.Y);
            rz = p.RotZ; int dx = Deg180(p.TiltX), dy = Deg180(p.TurnY);
            TiltSlider.Value = dx; TiltValLbl.Text = $"{dx}°";
            TurnSlider.Value = dy; TurnValLbl.Text = $"{dy}°";
        }
        else
        {
            var c = Body.Components.First(k => k.Id == id);
            var info = RoboCatalog.Get(c.Type);
            SelLbl.Text = $"{info.NameAr} · Pin {c.Pin}";
            // العنصر: نسب 40–400% (المقياس 0.4–4.0)
            WidthSlider.Minimum = 40; WidthSlider.Maximum = 400;
            HeightSlider.Minimum = 40; HeightSlider.Maximum = 400;
            WidthSlider.Value = Math.Clamp(c.SclX * 100f, 40, 400);
            HeightSlider.Value = Math.Clamp(c.SclZ * 100f, 40, 400);
            WidthValLbl.Text = $"{(int)(c.SclX * 100)}%";
            HeightValLbl.Text = $"{(int)(c.SclZ * 100)}%";
            DepthSlider.Minimum = 40; DepthSlider.Maximum = 400;
            DepthSlider.Value = Math.Clamp(c.SclY * 100f, 40, 400);
            DepthValLbl.Text = $"{(int)(c.SclY * 100)}%";
            InsertSlider.Value = Math.Clamp(c.Y, -12, 12);
            InsertValLbl.Text = InsertWord(c.Y);
            rz = c.Rot;
        }
        // Radians are turned into degrees in the range 0 to 360. Example: −π/2 becomes −90, and
        // ((−90 % 360) + 360) % 360 = 270.
        float zdeg = rz * 180f / MathF.PI;
        zdeg = ((zdeg % 360) + 360) % 360;
        RotSlider.Value = zdeg;
        RotValLbl.Text = $"{(int)zdeg}°";
        _suppress = false;
        RefreshToolsChrome();
    }

    void OnToggleTools(object? sender, EventArgs e)
    {
        // The open state is kept across selections. RefreshToolsChrome shows the panel only while
        // something is selected.
        _toolsOpen = !_toolsOpen;
        RefreshToolsChrome();
    }

    // زر «أدوات» يظهر فقط عند تحديد قطعة/عنصر والمحاكاة متوقفة؛
    // عند فتح لوحة الأدوات يُزاح المشهد جانبًا.
    void RefreshToolsChrome()
    {
        // The tools button shows only when something is selected and the simulation is not
        // playing. An open panel moves the scene sideways by EditPanX through Anim.PanX.
        bool hasSel = RoboView.SelectedId != null && !_playing;
        ToolsToggleBtn.IsVisible = hasSel;
        ToolsToggleBtn.Text = _toolsOpen ? "إغلاق" : "أدوات";
        bool show = hasSel && _toolsOpen;
        EditPanel.IsVisible = show;
        RoboView.Anim.PanX = show ? EditPanX : 0f;
        RoboView.Invalidate();
    }

    void OnWidthChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        // The selected part is checked first. Part sliders set W directly, while component sliders
        // divide by 100, so 150 gives SclX 1.5.
        if (SelPart is { } p)
        {
            p.W = (float)e.NewValue;
            WidthValLbl.Text = $"{(int)e.NewValue}";
        }
        else if (SelComp is { } c)
        {
            c.SclX = (float)(e.NewValue / 100.0);
            WidthValLbl.Text = $"{(int)e.NewValue}%";
        }
        else return;
        RoboView.Invalidate();
    }

    void OnHeightChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppress) return;
        // Parts store the value as H and components store it as SclZ. The depth slider maps to
        // SclY instead.
        if (SelPart is { } p)
        {
            p.H = (float)e.NewValue;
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
