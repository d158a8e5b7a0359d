/*
 * Runs the buddy's rules against the live animation state and handles sharing, the class gallery
 * and the local gallery. ApplyBrainRules checks each rule's sense, switches the matching mounted
 * components on or off, and returns whether walking is allowed. Sharing takes two steps:
 * OnShareHero fills the overlay card with a captured picture, a name and badges, then
 * OnShareCardSend saves that card as a PNG and opens the system share sheet. Loading a saved buddy
 * replaces _buddy and resets the view, the undo history and the saved snapshot.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Canvas.Buddy;
using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class BuddyBuilderPage : ContentPage
{
    // ===== القوانين =====
    bool ApplyBrainRules(RoboBuilderDrawable a, float edge)
    {
        // With no rules the buddy may always move, and no component states are changed.
        if (_buddy.Brain.Count == 0) return true;       // بلا قوانين: السلوك الافتراضي
        bool canMove = true;
        bool lightDecided = false, lightRuleOn = false;

        foreach (var r in _buddy.Brain)
        {
            // A sense that is not Dark or Obstacle falls through to the poke check, which is true
            // while _pokeT is still above zero.
            bool cond = r.Sense switch
            {
                BrainSense.Dark => a.Darkness > 0.30f,
                BrainSense.Obstacle => System.MathF.Abs(a.LiveX) > edge - 10f,
                _ => _pokeT > 0                          // BrainSense.Poke
            };

            switch (r.Act)
            {
                case BrainAct.Light:
                    // Each light rule sets the light components' Active flag, so the last light
                    // rule wins for them. The hero light instead ORs every light rule's condition.
                    lightDecided = true; lightRuleOn |= cond;
                    foreach (var mc in Body.Components)
                        if (BuddyBrain.LightTypes.Contains(mc.Type)) mc.Active = cond;
                    break;
                case BrainAct.Sound:
                    foreach (var mc in Body.Components)
                        if (mc.Type == MountType.Buzzer) mc.Active = cond;
                    // _beepTick counts frames while the condition holds. The threshold is never
                    // below 6, so the bloop plays at most once every 7 true frames, and a larger
                    // Amount lowers the threshold.
                    if (cond && ++_beepTick > System.Math.Max(6, UndoMax - r.Amount / 4))
                    { _beepTick = 0; SoundService.PlayBloop(); }
                    break;
                case BrainAct.Wave:
                    foreach (var mc in Body.Components)
                        if (mc.Type == MountType.Servo) mc.Active = cond;
                    // The sine completes four full swings for each unit of AnimPhase, leaning at
                    // most 0.09 either way.
                    if (cond) a.LiveLean = 0.09f * System.MathF.Sin(a.AnimPhase * System.MathF.PI * 8f);
                    break;
                case BrainAct.Move:
                    // قاعدة «حرّك» تعلّق مشي الزر: تتحرك فقط لمّا الشرط يتحقق
                    if (!cond) canMove = false;
                    else _brainSpeed = 0.30f + r.Amount / 100f * 1.2f;
                    break;
                case BrainAct.Stop:
                    // canMove is only ever set to false, so any blocking Move or Stop rule wins
                    // over the others.
                    if (cond) canMove = false;
                    break;
            }
        }
        // Even when a light rule fires on a poke or an obstacle, the hero light only turns on in
        // darkness.
        if (lightDecided) a.HeroLightOn = lightRuleOn && a.Darkness > 0.30f;
        return canMove;
    }

    async void OnClassGallery(object sender, EventArgs e)
    {
        var cs = ClassroomService.Instance;
        var candidates = new List<(string Code, string Name)>();
        // The joined class goes first, so it is the default when it is the only candidate. Active
        // classes are added only if their code is not already listed.
        if (cs.JoinedClassCode is { } jc) candidates.Add((jc, cs.JoinedClassName));
        foreach (var c in cs.GetActiveClasses())
            if (candidates.All(x => x.Code != c.Code)) candidates.Add((c.Code, c.Name));
        if (candidates.Count == 0)
        {
            await DisplayAlertAsync("معرض أبطال الفصل",
                "انضم لفصل الأول (من تاب «فصلي» في الرئيسية)\nوبعدين اعرض بطلك لكل زمايلك!", "تمام");
            return;
        }
        string code = candidates[0].Code;
        if (candidates.Count > 1)
        {
            string pick = await DisplayActionSheetAsync("اختار الفصل", "إلغاء", null,
                [.. candidates.Select(c => $"{c.Name} ({c.Code})")]) ?? "";
            var chosen = candidates.FirstOrDefault(c => pick == $"{c.Name} ({c.Code})");
            // Cancel or an unmatched label leaves the default tuple, whose Code is null.
            if (chosen.Code == null) return;
            code = chosen.Code;
        }
        await Navigation.PushAsync(new ClassHeroesPage(code, _buddy));
    }

    // ===== مشاركة البطل (صورة بالاسم + الشارات) =====
    async void OnShareHero(object? sender, EventArgs e)
    {
        // Sharing is refused only when the body has neither parts nor components.
        if (Body.Parts.Count == 0 && Body.Components.Count == 0)
        {
            await DisplayAlertAsync("لسه فاضي", "ابنِ بطلك الأول وبعدين شاركه مع أصحابك", "تمام");
            return;
        }
        string? png = await CaptureHeroAsync();
        if (png == null)
        {
            await DisplayAlertAsync("معلش", "ما قدرناش نصوّر البطل. جرّب تاني.", "تمام");
            return;
        }
        string name = NameEntry.Text?.Trim() ?? "";
        ShareNameLbl.Text = string.IsNullOrEmpty(name) ? "بطلي" : name;
        ShareHeroImg.Source = ImageSource.FromFile(png);

        ShareBadgeHost.Clear();
        foreach (var (icon, label) in BuddyBadges.For(_buddy))
        {
            // The label is copied into a local variable before the Border is built, and the card
            // is rebuilt on every open.
            string txt = label;
            ShareBadgeHost.Add(new Border
            {
                BackgroundColor = Theme.BoardSurface,
                Stroke = Theme.TraceLine,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
                Padding = new Thickness(10, 4),
                Margin = new Thickness(3),
                Content = new Microsoft.Maui.Controls.Label
                {
                    Text = txt, TextColor = Color.FromArgb("#FFD54F"),
                    FontSize = 12, FontAttributes = FontAttributes.Bold,
                },
            });
        }
        // When BuddyBadges returns nothing, a hint label takes the badge row's place.
        if (ShareBadgeHost.Children.Count == 0)
            ShareBadgeHost.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "ضيف مكوّنات وخلّص مغامرات تكسب شارات",
                TextColor = Theme.SilkscreenDim, FontSize = 12
            });

        ShareOverlay.IsVisible = true;
    }

    async void OnShareCardSend(object? sender, EventArgs e)
    {
        try
        {
            var shot = await ShareCard.CaptureAsync();
            if (shot == null) return;
            // The timestamp in the file name keeps repeated shares from overwriting earlier files
            // in the cache.
            string path = Path.Combine(FileSystem.CacheDirectory,
                $"ArdSim_hero_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            await using (var src = await shot.OpenReadAsync())
            await using (var fs = File.Create(path)) await src.CopyToAsync(fs);
            await Share.Default.RequestAsync(
                new ShareFileRequest { Title = "شوفوا بطلي!", File = new ShareFile(path) });
        }
        catch
        {
            // Any failure during capture, writing or sharing ends in this single alert.
            await DisplayAlertAsync("معلش", "تعذّرت المشاركة. جرّب تاني.", "تمام");
        }
    }

    void OnShareClose(object? sender, EventArgs e) => ShareOverlay.IsVisible = false;

    // ===== معرض الأبطال (local) =====
    async void OnOpenGallery(object? sender, EventArgs e)
    {
        // Stored buddies are loaded before the list reads them.
        await BuddyStore.Instance.EnsureLoadedAsync();
        GalleryList.ItemsSource = BuddyStore.Instance.GetAll();
        GalleryOverlay.IsVisible = true;
    }

    void OnCloseGallery(object? sender, EventArgs e) => GalleryOverlay.IsVisible = false;

    void OnLoadBuddy(object? sender, EventArgs e)
    {
        if (sender is Button b && b.BindingContext is BuddyConfig cfg)
        {
            ApplyLoaded(cfg.Clone());
            GalleryOverlay.IsVisible = false;
        }
    }

    async void OnDeleteBuddy(object? sender, EventArgs e)
    {
        if (sender is Button b && b.BindingContext is BuddyConfig cfg)
        {
            await BuddyStore.Instance.RemoveAsync(cfg.Id);
            // The list is reassigned so the deleted entry disappears from the gallery.
            GalleryList.ItemsSource = BuddyStore.Instance.GetAll();
        }
    }

    void ApplyLoaded(BuddyConfig config)
    {
        _buddy = config;
        RoboView.Structure = Body;
        RoboView.SelectedId = null;
        NameEntry.Text = _buddy.Name;
        EditPanel.IsVisible = false;
        // بطل مربّع → لا تحريك أفقي (هيتقطع في الشاشة)
        ToolsToggleBtn.IsVisible = false;
        // Resetting the pan brings back a centred view, because the tools toggle that would allow
        // panning is hidden.
        RoboView.Anim.PanX = 0f;
        // Undo history from the previous buddy must not apply to the loaded one.
        _undoStack.Clear();
        RefreshUndoBtn();
        RefreshJourneyBtn();
        RefreshChrome();
        // The snapshot is taken after every reset, so it records the state as it was just loaded.
        _savedSnapshot = Snapshot();
    }
}
