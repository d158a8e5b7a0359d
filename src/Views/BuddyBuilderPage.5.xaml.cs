/*
 * Runs the buddy's brain rules once per call to switch components and decide walking, and drives
 * the class hero gallery, the shareable hero card and the local saved-buddy gallery.
 * ApplyBrainRules reads the sensor state on the drawable and the poke timer, and writes component
 * Active flags, the lean, the hero light and the walk speed. The share flow has two steps:
 * OnShareHero fills and shows the card overlay, and OnShareCardSend captures that card and hands a
 * PNG to the system share sheet. Loading from the gallery goes through ApplyLoaded, which swaps
 * the whole config and resets undo and the saved snapshot.
 */
using CylaRex.Models;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Resources.Strings;
using CylaRex.Services;
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class BuddyBuilderPage : ContentPage
{
    private bool ApplyBrainRules(Canvas.Buddy.RoboBuilderDrawable a, float edge)
    {
        // With no rules the buddy keeps walking and no component, lean or light is touched.
        if (_buddy.Brain.Count == 0) return true;
        // walk only ever goes from true to false, so one blocking Move or Stop rule stops walking
        // whatever order the rules come in.
        bool walk = true; bool hasLight = false; bool darkNow = false;
        foreach (var rule in _buddy.Brain)
        {
            // Dark fires above 0.3 darkness, Obstacle fires within 10 units of either edge (edge
            // 100 fires once |LiveX| exceeds 90), and any other sense fires while the poke timer
            // is positive.
            bool fires = rule.Sense == BrainSense.Dark ? a.Darkness > 0.3f
                       : rule.Sense == BrainSense.Obstacle ? System.MathF.Abs(a.LiveX) > edge - 10f
                       : _pokeT > 0f;
            switch (rule.Act)
            {
                case BrainAct.Light:
                    // Any firing Light rule makes darkNow true, but each Light rule rewrites the
                    // Active flags, so the last Light rule decides them.
                    hasLight = true; darkNow |= fires;
                    foreach (var m in Body.Components)
                        if (BuddyBrain.LightTypes.Contains(m.Type)) m.Active = fires;
                    break;
                case BrainAct.Sound:
                    foreach (var m in Body.Components)
                        if (m.Type == MountType.Buzzer) m.Active = fires;
                    // _beepTick is kept between calls and counts only firing calls; the threshold
                    // is at least 6, so bloops come at most once every 7 firing calls before the
                    // counter resets.
                    if (fires && ++_beepTick > System.Math.Max(6, UndoMax - rule.Amount / 4))
                    { _beepTick = 0; SoundService.PlayBloop(); }
                    break;
                case BrainAct.Wave:
                    foreach (var m in Body.Components)
                        if (m.Type == MountType.Servo) m.Active = fires;
                    // The lean is a sine of the animation phase with amplitude 0.09, giving four
                    // full wobbles per phase unit.
                    if (fires) a.LiveLean = 0.09f * System.MathF.Sin(a.AnimPhase * System.MathF.PI * 8);
                    break;
                case BrainAct.Move:
                    // Speed grows linearly from Amount: 0 gives 0.3, 50 gives 0.9, 100 gives 1.5.
                    if (!fires) walk = false; else _brainSpeed = 0.3f + rule.Amount / 100f * 1.2f;
                    break;
                case BrainAct.Stop:
                    if (fires) walk = false;
                    break;
            }
        }
        // The hero light is set only when a Light rule exists, and then it also needs darkness
        // above 0.3 at this moment.
        if (hasLight) a.HeroLightOn = darkNow && a.Darkness > 0.3f;
        return walk;
    }

    // --- Class hero gallery ---
    private async void OnClassGallery(object sender, EventArgs e)
    {
        var svc = ClassroomService.Instance;
        var candidates = new List<(string Code, string Name)>();
        // The joined class goes first and active classes with the same code are skipped, so each
        // code appears once.
        if (svc.JoinedClassCode != null) candidates.Add((svc.JoinedClassCode, svc.JoinedClassName));
        foreach (var c in svc.GetActiveClasses())
            if (candidates.All(x => x.Code != c.Code)) candidates.Add((c.Code, c.Name));
        if (candidates.Count == 0)
        {
            await DisplayAlertAsync("معرض أبطال الفصل", "انضم لفصل الأول (من تاب «فصلي» في الرئيسية)\nوبعدين اعرض بطلك لكل زمايلك!", "تمام");
            return;
        }
        string code = candidates[0].Code;
        if (candidates.Count > 1)
        {
            var pick = await DisplayActionSheetAsync("اختار الفصل", "إلغاء", null, candidates.Select(c => c.Name + " (" + c.Code + ")").ToArray());
            // Cancel or any unmatched choice yields the default tuple, whose null Code ends the
            // handler.
            var chosen = candidates.FirstOrDefault(c => pick == c.Name + " (" + c.Code + ")");
            if (chosen.Code == null) return;
            code = chosen.Code;
        }
        await Navigation.PushAsync(new ClassHeroesPage(code, _buddy));
    }

    // --- Hero share card ---
    private async void OnShareHero(object sender, EventArgs e)
    {
        // Sharing needs at least one part or component on the body.
        if (Body.Parts.Count == 0 && Body.Components.Count == 0)
        {
            await DisplayAlertAsync("لسه فاضي", "ابنِ بطلك الأول وبعدين شاركه مع أصحابك", "تمام");
            return;
        }
        var png = await CaptureHeroAsync();
        if (png == null) { await DisplayAlertAsync("معلش", "ما قدرناش نصوّر البطل. جرّب تاني.", "تمام"); return; }
        var nm = NameEntry.Text?.Trim();
        ShareNameLbl.Text = string.IsNullOrEmpty(nm) ? "بطلي" : nm;
        ShareHeroImg.Source = ImageSource.FromFile(png);
        ShareBadgeHost.Clear();
        foreach (var (Icon, Name) in BuddyBadges.For(_buddy))
        {
            // Each badge chip shows only its name.
            var n = Name;
            ShareBadgeHost.Add(new Border
            {
                BackgroundColor = Theme.BoardSurface, Stroke = Theme.TraceLine, StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
                Padding = new Thickness(10, 4), Margin = new Thickness(3),
                Content = new Label { Text = n, TextColor = Color.FromArgb("#FFD54F"), FontSize = 12, FontAttributes = FontAttributes.Bold }
            });
        }
        // A hint label stands in when the buddy has no badges yet.
        if (ShareBadgeHost.Children.Count == 0)
            ShareBadgeHost.Add(new Label { Text = "ضيف مكوّنات وخلّص مغامرات تكسب شارات", TextColor = Theme.SilkscreenDim, FontSize = 12 });
        ShareOverlay.IsVisible = true;
    }

    private async void OnShareCardSend(object sender, EventArgs e)
    {
        try
        {
            var shot = await ShareCard.CaptureAsync();
        if (shot == null) return;
        // The timestamp gives each share its own file name down to the second.
        var path = System.IO.Path.Combine(FileSystem.CacheDirectory, $"ArdSim_hero_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        using (var src = await shot.OpenReadAsync(ScreenshotFormat.Png, 100))
        using (var fs = System.IO.File.Create(path))
            await src.CopyToAsync(fs);
        await Share.Default.RequestAsync(new ShareFileRequest { Title = "شوفوا بطلي!", File = new ShareFile(path) });
        }
        catch { await DisplayAlertAsync("معلش", "تعذّرت المشاركة. جرّب تاني.", "تمام"); }
    }

    /// <summary>
    /// Closing only hides the overlay; its contents stay until the next OnShareHero refills them.
    /// </summary>
    private void OnShareClose(object sender, EventArgs e) => ShareOverlay.IsVisible = false;

    // --- Gallery ---
    private async void OnOpenGallery(object sender, EventArgs e)
    {
        // The store must finish loading before GetAll is read.
        await BuddyStore.Instance.EnsureLoadedAsync();
        GalleryList.ItemsSource = BuddyStore.Instance.GetAll();
        GalleryOverlay.IsVisible = true;
    }

    private void OnCloseGallery(object sender, EventArgs e) => GalleryOverlay.IsVisible = false;

    private void OnLoadBuddy(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is BuddyConfig cfg)
        {
            // The clone is loaded in place of the stored instance, and the overlay closes after
            // loading.
            ApplyLoaded(cfg.Clone());
            GalleryOverlay.IsVisible = false;
        }
    }

    private async void OnDeleteBuddy(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is BuddyConfig cfg)
        {
            await BuddyStore.Instance.RemoveAsync(cfg.Id);
            // The list is reassigned so it shows the store after removal.
            GalleryList.ItemsSource = BuddyStore.Instance.GetAll();
        }
    }

    private void ApplyLoaded(BuddyConfig config)
    {
        // _buddy is replaced first because Body and the refresh calls below read from it.
        _buddy = config;
        RoboView.Structure = Body;
        RoboView.SelectedId = null;
        NameEntry.Text = _buddy.Name;
        EditPanel.IsVisible = false;
        ToolsToggleBtn.IsVisible = false;
        RoboView.Anim.PanX = 0;
        _undoStack.Clear();
        RefreshUndoBtn();
        RefreshJourneyBtn();
        RefreshChrome();
        // The snapshot is taken last so the just-loaded state becomes the saved baseline.
        _savedSnapshot = Snapshot();
    }
}
