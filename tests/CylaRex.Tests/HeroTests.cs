// Hero builder and adventure, 3D builder lab, lessons, projects, dialogue studio,
// driven as a user would through the host stand-in.
using System.Reflection;
using CylaRex.Host;
using CylaRex.Models;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using CylaRex.Views;
using Xunit;
using static CylaRex.Tests.TestEnv;

namespace CylaRex.Tests;

/// <summary>
/// Drives the hero builder, adventure, 3D lab, lessons, projects list and dialogue studio through
/// TestEnv helpers. Each test resets the device with FreshDevice and shows a page with ShowAsync.
/// It then acts through Main or Do and polls with Until for outcomes that arrive after a handler
/// returns.
/// </summary>
public class HeroTests
{
    /// <summary>
    /// Main is given a function that returns a value, so an Action is wrapped to return 0, which is
    /// discarded.
    /// </summary>
    static Task Do(Action a) => Main(() => { a(); return 0; });
    /// <summary>
    /// Taps the child at that index in the layout named host. The index follows the order the page
    /// added the children in, so callers take it from the same list or catalog the page was built
    /// from.
    /// </summary>
    static void TapChild(Page p, string host, int index) =>
        Tap((View)Named<Layout>(p, host).Children[index]);

    /// <summary>
    /// Calls a page's event handler by name with a null sender and empty EventArgs, as a click
    /// would, without having to find the button.
    /// </summary>
    static void Click(Page p, string handler) => TestEnv.Invoke(p, handler, null, EventArgs.Empty);

    /// <summary>
    /// Reads the page's private _buddy field, so assertions see the BuddyConfig the page is editing
    /// now.
    /// </summary>
    static BuddyConfig Buddy(Page p) => TestEnv.Field<BuddyConfig>(p, "_buddy");

    /// <summary>
    /// Index of the part type in RoboCatalog.Components, or -1 if it is not there. Mount uses it as
    /// the CompHost child index, which relies on the palette being built in catalog order.
    /// </summary>
    static int CompIndex(MountType t) => RoboCatalog.Components.ToList().FindIndex(c => c.Type == t);

    // Picks a part from the component palette and dismisses its lesson card, which mounts it.
    static async Task Mount(Page p, MountType t)
    {
        await Do(() => TapChild(p, "CompHost", CompIndex(t)));
        // The card must be up before it is dismissed. A palette tap that did nothing fails here,
        // not later at a count check.
        Assert.True(await Main(() => Named<View>(p, "LessonOverlay").IsVisible));
        await Do(() => Click(p, "OnLessonDismiss"));
    }

    // Template, block, part, undo, brain rule (refused while its sensor is missing),
    // Arduino code, save, and load back from the gallery on a new builder.
    [Fact]
    public async Task HeroBuilder_BuildTeachCodeSave_AndLoadFromGallery()
    {
        // No plan at all: the builder is expected to work on the free tier.
        FreshDevice(SubscriptionTier.None);
        var page = await ShowAsync(() => new BuddyBuilderPage());
        // A builder opened without a config starts with the template picker showing.
        Assert.True(await Main(() => Named<View>(page, "TemplateOverlay").IsVisible));
        await Do(() => TapChild(page, "TemplateHost", 0));
        // Template 0 fills the body with parts. The count is kept so the next block can be
        // measured against it.
        int parts = await Main(() => Buddy(page).Body.Parts.Count);
        Assert.True(parts > 0);
        Assert.False(await Main(() => Named<View>(page, "TemplateOverlay").IsVisible));

        // BlockHost child 0 adds exactly one body part.
        await Do(() => TapChild(page, "BlockHost", 0));
        Assert.Equal(parts + 1, await Main(() => Buddy(page).Body.Parts.Count));

        await Mount(page, MountType.Led);
        // comps is taken after the LED is mounted. The buzzer is then the only change, so undo
        // must bring the count back to this value.
        int comps = await Main(() => Buddy(page).Body.Components.Count);
        await Mount(page, MountType.Buzzer);
        Assert.Equal(comps + 1, await Main(() => Buddy(page).Body.Components.Count));
        await Do(() => Click(page, "OnUndo"));
        Assert.Equal(comps, await Main(() => Buddy(page).Body.Components.Count));
        // Undo removed the last mount, the buzzer, and not some other component.
        Assert.DoesNotContain(await Main(() => Buddy(page).Body.Components.ToList()), c => c.Type == MountType.Buzzer);

        // "When dark → light" needs a light sensor: refused first, accepted once it is mounted.
        int sense = Array.IndexOf(BuddyBrain.Senses, BrainSense.Dark), act = Array.IndexOf(BuddyBrain.Acts, BrainAct.Light);
        // The sense and act are tapped by their index in BuddyBrain.Senses and Acts, which the two
        // hosts are expected to list in that order.
        await Do(() => Click(page, "OnOpenBrain"));
        await Do(() => { TapChild(page, "BrainSenseHost", sense); TapChild(page, "BrainActHost", act); Click(page, "OnBrainAddRule"); });
        // The refusal arrives as an alert. The empty Brain below shows the rule was not stored.
        await Until(() => HostPlatform.Alerts.Count > 0, "missing sensor alert");
        Assert.StartsWith("محتاج", HostPlatform.Alerts.Last().Title);
        Assert.Empty(await Main(() => Buddy(page).Brain));
        // The panel is closed before mounting and opened again below, so the second try picks
        // sense and act afresh.
        await Do(() => Click(page, "OnBrainClose"));
        await Mount(page, MountType.Light);
        await Do(() => { Click(page, "OnOpenBrain"); TapChild(page, "BrainSenseHost", sense); TapChild(page, "BrainActHost", act); Click(page, "OnBrainAddRule"); });
        // Polled, because the rule can land after the handler returns.
        await Until(() => Buddy(page).Brain.Count == 1, "brain rule added");
        Assert.Equal((BrainSense.Dark, BrainAct.Light), await Main(() => (Buddy(page).Brain[0].Sense, Buddy(page).Brain[0].Act)));

        // Only setup and loop are checked, the frame every sketch has.
        await Do(() => Click(page, "OnArduinoCode"));
        await Until(() => Named<View>(page, "CodeOverlay").IsVisible, "code shown");
        var code = await Main(() => Named<Label>(page, "CodeLbl").Text);
        Assert.Contains("void setup()", code);
        Assert.Contains("void loop()", code);

        // A GUID suffix makes the name unique across runs, so Single finds only this hero even if
        // earlier saves remain in BuddyStore.
        var name = "بطل " + Guid.NewGuid().ToString("N")[..6];
        await Do(() => { Named<Entry>(page, "NameEntry").Text = name; Click(page, "OnSaveBuddy"); });
        // The alert with this title marks a finished save.
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "تم"), "saved");
        var saved = BuddyStore.Instance.GetAll().Single(b => b.Name == name);

        // A second builder given an empty BuddyConfig starts from nothing, so the name and rule
        // seen after loading can only come from the gallery.
        var again = await ShowAsync(() => new BuddyBuilderPage(new BuddyConfig()));
        await Do(() => Click(again, "OnOpenGallery"));
        // The gallery fills ItemsSource after opening, so the test polls until the saved id
        // appears.
        await Until(() => Named<CollectionView>(again, "GalleryList").ItemsSource is IEnumerable<BuddyConfig> l && l.Any(b => b.Id == saved.Id), "gallery lists the hero");
        var item = await Main(() => ((IEnumerable<BuddyConfig>)Named<CollectionView>(again, "GalleryList").ItemsSource).First(b => b.Id == saved.Id));
        // OnLoadBuddy is handed a Button whose BindingContext is the gallery item, as a row's load
        // button would carry it.
        await Do(() => TestEnv.Invoke(again, "OnLoadBuddy", new Button { BindingContext = item }, EventArgs.Empty));
        Assert.Equal(name, await Main(() => Buddy(again).Name));
        Assert.Single(await Main(() => Buddy(again).Brain));
        // Loading a hero also hides the gallery overlay.
        Assert.False(await Main(() => Named<View>(again, "GalleryOverlay").IsVisible));
    }

    // "نسخة" on a selected part (component) gives a copy that sits as deep and is as big as the original.
    [Fact]
    public async Task HeroBuilder_DuplicateComponent_KeepsInsertAndScale()
    {
        FreshDevice(SubscriptionTier.None);
        var page = await ShowAsync(() => new BuddyBuilderPage());
        // Template 0 gives the body a frame to mount the LED on.
        await Do(() => TapChild(page, "TemplateHost", 0));
        await Mount(page, MountType.Led);
        var led = await Main(() => Buddy(page).Body.Components.Last(c => c.Type == MountType.Led));
        await Do(() =>
        {
            // Both the view's SelectedId and the page's OnSelectionChanged are set, so the sliders
            // that follow act on the LED.
            Named<CylaRex.Canvas.Buddy.RoboBuilderView>(page, "RoboView").SelectedId = led.Id;
            TestEnv.Invoke(page, "OnSelectionChanged", led.Id, false);
            // The sliders are set before copying so the copy can be checked against them. Insert 5
            // gives Y 5, depth 200 gives SclY 2 and width 150 gives SclX 1.5, each scale being the
            // slider value divided by 100.
            Named<Slider>(page, "InsertSlider").Value = 5;
            Named<Slider>(page, "DepthSlider").Value = 200;
            Named<Slider>(page, "WidthSlider").Value = 150;
            // The copy button is found by its text in the visual tree, not by x:Name.
            Tree(page).OfType<Button>().First(b => b.Text == "نسخة").SendClicked();
        });
        // The copy is appended last. Its different Id shows it is a new component and not the
        // original.
        var copy = await Main(() => Buddy(page).Body.Components.Last());
        Assert.NotEqual(led.Id, copy.Id);
        Assert.Equal((5f, 2f, 1.5f), (copy.Y, copy.SclY, copy.SclX));
    }

    // The story maker's "dark" story, played with the light card, is won and lands in the album.
    [Fact]
    public async Task Adventure_StoryMission_Won_LandsInAlbum()
    {
        FreshDevice(SubscriptionTier.None);
        // The random suffix lets the album lookup by HeroName find only this run's story.
        var hero = new BuddyConfig { Name = "نور" + Guid.NewGuid().ToString("N")[..4] };
        // The parts are added to the body before the page opens, so the adventure starts with them
        // mounted.
        hero.Body.AddComponent(MountType.Light);
        hero.Body.AddComponent(MountType.Led);
        var page = await ShowAsync(() => new BuddyAdventurePage(hero));

        await Do(() =>
        {
            // Character and problem are tapped by their index in StoryMaker.Chars and Problems.
            TapChild(page, "CharHost", StoryMaker.Chars.ToList().IndexOf(StoryChar.Cat));
            TapChild(page, "ProblemHost", StoryMaker.Problems.ToList().IndexOf(StoryProblem.Dark));
            TestEnv.Invoke(page, "OnStoryMakerGo", null, EventArgs.Empty);
        });
        Assert.True(await Main(() => Named<View>(page, "StoryOverlay").IsVisible));
        await Do(() => TestEnv.Invoke(page, "OnStoryDismiss", null, EventArgs.Empty));

        var cards = await Main(() => Named<Layout>(page, "ActHost").Children.Count);
        var choices = StoryMaker.Choices(StoryProblem.Dark).ToList();
        // One action card for each choice StoryMaker offers for the dark problem. This ties the
        // ActHost indices to the Choices order used next.
        Assert.Equal(choices.Count, cards);
        await Do(() =>
        {
            TapChild(page, "ActHost", choices.IndexOf(StoryMaker.Correct(StoryProblem.Dark)));
            TestEnv.Invoke(page, "OnGo", null, EventArgs.Empty);
            // OnTick is called by hand instead of waiting on a timer. The loop stops once _ended
            // is set, and the cap of 5000 keeps a game that never ends from hanging; _won then
            // stays false and the assert fails.
            for (int i = 0; i < 5000 && !TestEnv.Field<bool>(page, "_ended"); i++) TestEnv.Invoke(page, "OnTick");
        });
        Assert.True(await Main(() => TestEnv.Field<bool>(page, "_won")));
        // The storybook opens later than the game's end, so this wait gets a longer limit.
        await Until(() => Named<View>(page, "StoryBookOverlay").IsVisible, "storybook opens", 8000);
        // The story is stored in the album after the storybook opens, so it is polled by hero
        // name.
        await Until(() => StoryLibrary.Instance.GetAll().Any(s => s.HeroName == hero.Name), "story saved");
        Assert.Equal(StoryProblem.Dark, StoryLibrary.Instance.GetAll().First(s => s.HeroName == hero.Name).ProblemKind);
    }

    // A second box and an LED, then "write code" hands the generated circuit to the simulator.
    [Fact]
    public async Task Builder3DLab_AddBoxAndPart_WriteCodeOpensCircuit()
    {
        // Advanced tier, because the lab refuses Basic, as the next test shows.
        FreshDevice(SubscriptionTier.Advanced);
        var page = await ShowAsync(() => new Builder3DLabPage());
        // _project is set after the page appears, so it is polled before it is read.
        await Until(() => TestEnv.Field<EnclosureProject>(page, "_project") != null, "project loaded");
        var proj = await Main(() => TestEnv.Field<EnclosureProject>(page, "_project"));
        int bodies = proj.Bodies.Count;
        // OnAddBody asks a question before adding. The queued answer replies to it.
        HostPlatform.Answers.Enqueue("cancel");   // keep the default box
        await Do(() => TestEnv.Invoke(page, "OnAddBody", "box"));
        await Until(() => proj.Bodies.Count == bodies + 1, "box added");
        await Do(() => TestEnv.Invoke(page, "OnAddPart", "led"));
        Assert.Contains(proj.Parts, p => p.Type == "led");

        // Build returns the circuit and a map from part Id to component index. The LED part must
        // map to a component of type Led.
        var (circuit, index) = EnclosureCircuit.Build(proj);
        var led = proj.Parts.First(p => p.Type == "led");
        Assert.Equal("Led", circuit.Components[index[led.Id]].Type);

        await Do(() => TestEnv.Invoke(page, "OnWriteCode"));
        // Reaching SimulationPage2 is the whole check for OnWriteCode.
        await Until(() => HostPlatform.CurrentPage is SimulationPage2, "simulator opened");
    }

    // The 3D lab is for the Advanced tier: a Basic student gets the upgrade prompt and the page closes.
    [Fact]
    public async Task Builder3DLab_BasicTier_IsRefused()
    {
        FreshDevice(SubscriptionTier.Basic);
        // A plain ContentPage gives the lab a page to be pushed onto.
        var home = await ShowAsync(() => new ContentPage());
        HostPlatform.Answers.Enqueue("cancel");   // "later"
        // The push is not awaited, so the lambda returns the lab at once and the refusal is
        // watched with Until.
        var lab = await Main(() => { var p = new Builder3DLabPage(); _ = home.Navigation.PushAsync(p); return p; });
        await Until(() => HostPlatform.Alerts.Any(a => a.Title == "ترقية مطلوبة"), "upgrade prompt");
        // After the prompt is answered, the lab is no longer on the navigation stack.
        await Until(() => !home.Navigation.NavigationStack.Contains(lab), "lab closed");
    }

    // From Home, the lessons tile, then a lesson card: the lesson opens in its own window on
    // top; page through it, answer one question wrong and the rest right, pass: progress is saved
    // and the lesson's window closes, leaving the list on top.
    [Fact]
    public async Task Lesson_FromHome_PageThrough_PassQuiz_SavesProgress()
    {
        FreshDevice(SubscriptionTier.Basic);
        // Picks an unfinished lesson with at least four quiz questions. The loop below stops as
        // soon as the lesson counts as completed, so an already finished one would end it at once.
        var lesson = LessonLibrary.GetAll().First(l => l.Quiz.Count >= 4 && !LessonProgressService.Instance.IsCompleted(l.Id));
        var home = await ShowAsync(() => new HomePage());
        // Reuses the Home tile lookup from HomeTests.
        var tiles = await HomeTests.TilesAsync(home);
        await Main(() => tiles["lessons"].Command.Execute("lessons"));
        await Until(() => HostPlatform.CurrentPage is LessonsPage, "lessons list");
        var list = await Main(() => HostPlatform.CurrentPage!);
        // The lesson card is a tappable Border whose label reads icon, two spaces, then the Arabic
        // title. This text must match what LessonsPage shows.
        await Main(() => Tap(Tree(list).OfType<Border>().First(b => b.GestureRecognizers.Count > 0
                && Tree(b).OfType<Label>().Any(l => l.Text == lesson.Icon + "  " + lesson.TitleAr))));
        await Until(() => HostPlatform.CurrentPage is LessonDetailPage, "lesson window on top");
        var page = (LessonDetailPage)await Main(() => HostPlatform.CurrentPage!);

        var next = await Main(() => TestEnv.Field<Button>(page, "_nextBtn"));
        // QuizStart is a non-public property, read by reflection. Slides from it on are quiz
        // questions, so _current minus QuizStart gives the question index.
        int quizStart = await Main(() => (int)page.GetType().GetProperty("QuizStart", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!);
        // Up to 60 passes. Each answers the current question if there is one, then taps Next,
        // until the progress service records the lesson.
        for (int guard = 0; guard < 60 && !LessonProgressService.Instance.IsCompleted(lesson.Id); guard++)
        {
            int cur = await Main(() => TestEnv.Field<int>(page, "_current"));
            if (cur >= quizStart)
            {
                int qi = cur - quizStart, correct = lesson.Quiz[qi].CorrectIndex;
                Assert.False(await Main(() => next.IsEnabled));   // an unanswered question blocks Next
                // Question 0 gets the option after the correct one, wrapping with modulo: correct
                // 3 of 4 options picks 0. Every other question gets the correct option, so the
                // score is one short of full.
                var option = await Main(() => TestEnv.Field<List<Border[]>>(page, "_optionBorders")[qi][qi == 0 ? (correct + 1) % lesson.Quiz[qi].Options.Count : correct]);
                await Main(() => Tap(option));
            }
            await Main(() => next.SendClicked());
            // Waits for the slide to change or an alert to appear, because the last Next shows the
            // result alert instead of a new slide.
            await Until(() => TestEnv.Field<int>(page, "_current") != cur || HostPlatform.Alerts.Count > 0, "slide moved");
        }
        Assert.True(LessonProgressService.Instance.IsCompleted(lesson.Id));
        Assert.StartsWith("🎉", HostPlatform.Alerts.Last().Title);
        // With 4 questions the message must hold 3/4.
        Assert.Contains($"{lesson.Quiz.Count - 1}/{lesson.Quiz.Count}", HostPlatform.Alerts.Last().Message);
        await Until(() => HostPlatform.CurrentPage == list, "lesson window closed");
    }

    // The projects list renames and deletes a saved project.
    [Fact]
    public async Task Projects_List_Rename_Delete()
    {
        FreshDevice(SubscriptionTier.Basic);
        var name = "مشروع " + Guid.NewGuid().ToString("N")[..6];
        // Saved through the service first, so the page lists it when it loads.
        Assert.Equal(ProjectService.SaveOutcome.Saved, await ProjectService.Instance.SaveAsync(new Project { Name = name }));
        var page = await ShowAsync(() => new ProjectsPage());
        // Finds the button with this text in this project's row. It climbs two parents from the
        // button and looks for a label with the old or new name, so other projects' buttons are
        // skipped.
        Button Btn(string text) => Tree(page).OfType<Button>().First(b => b.Text == text && Tree(b.Parent.Parent).OfType<Label>().Any(l => l.Text == name || l.Text == name + " ٢"));
        await Until(() => Tree(page).OfType<Label>().Any(l => l.Text == name), "project listed");

        // The queued answer becomes the new name at the rename prompt.
        HostPlatform.Answers.Enqueue(name + " ٢");
        await Do(() => Btn("\uF303").SendClicked());
        await Until(() => Named<Label>(page, "StatusLabel").Text == "تم تغيير الاسم", "renamed");
        Assert.Contains((await ProjectService.Instance.LoadAllAsync()), p => p.Name == name + " ٢");

        // This row button deletes. The row must leave the tree and the service's list.
        await Do(() => Btn("\uF00D").SendClicked());
        await Until(() => !Tree(page).OfType<Label>().Any(l => l.Text == name + " ٢"), "deleted");
        Assert.DoesNotContain((await ProjectService.Instance.LoadAllAsync()), p => p.Name == name + " ٢");
    }

    // Add a custom question (an empty one is refused), then remove it from the studio.
    [Fact]
    public async Task DialogueStudio_AddAndRemoveCustomQuestion()
    {
        FreshDevice(SubscriptionTier.None);
        var studio = await ShowAsync(() => new DialogueStudioPage());
        // The studio builds its rows after appearing, so the add button is polled for.
        await Until(() => Tree(studio).OfType<Button>().Any(b => b.Text == "+  سؤال من عندك"), "studio built");
        await Do(() => Tree(studio).OfType<Button>().First(b => b.Text == "+  سؤال من عندك").SendClicked());
        await Until(() => HostPlatform.CurrentPage is DialogueEditorPage, "editor opened");
        var editor = (DialogueEditorPage)(await Main(() => HostPlatform.CurrentPage))!;
        // _ruleId ties the new question to a rule. The catalog is queried by it later to see the
        // question added and then removed.
        var rule = TestEnv.Field<string>(editor, "_ruleId");

        // A save with nothing filled in sets the error label and keeps the editor open.
        await Do(() => Click(editor, "OnSaveClicked"));
        Assert.Equal("اكتب السؤال الأول.", await Main(() => Named<Label>(editor, "ErrorLbl").Text));

        var prompt = "سؤال " + Guid.NewGuid().ToString("N")[..6];
        await Do(() =>
        {
            TestEnv.Field<Editor>(editor, "_prompt").Text = prompt;
            // Every answer entry is filled, each text ending in its index, so no answer is empty.
            foreach (var (t, i) in TestEnv.Field<List<Entry>>(editor, "_texts").Select((t, i) => (t, i))) t.Text = "إجابة " + i;
            // Only the first reply is given text.
            TestEnv.Field<List<Editor>>(editor, "_replies")[0].Text = "صح";
            Click(editor, "OnSaveClicked");
        });
        // A valid save returns to the studio.
        await Until(() => HostPlatform.CurrentPage == studio, "back in studio");
        Assert.Contains(DialogueCatalog.Instance.AllForRule(rule), q => q.PromptAr == prompt);

        // The delete button appears once the custom question's row is rebuilt.
        await Until(() => Tree(studio).OfType<Button>().Any(b => b.Text == "🗑"), "custom row shown");
        await Do(() => Tree(studio).OfType<Button>().First(b => b.Text == "🗑").SendClicked());
        await Until(() => DialogueCatalog.Instance.AllForRule(rule).All(q => q.PromptAr != prompt), "question removed");
    }
}
