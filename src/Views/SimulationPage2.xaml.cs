/*
 * Builds the simulator screen and the simulated Wi-Fi control page that the student's code blocks
 * describe. Every public constructor chains into the constructor taking a Project. That one reads
 * preferences, wires the canvas controller and engine events, and then either restores the given
 * project or creates a default circuit with starter blocks, while dirty tracking stays off. The
 * other constructors run after it and only set mode fields, banners and the title label.
 * RebuildWebPage reads the block tree and creates one widget per named control or shown value.
 * Those widgets read and write values through the engine, keyed by name.
 */
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Canvas;
using CylaRex.Services;
using CylaRex.Models.Components;
using Button = Microsoft.Maui.Controls.Button;
using System.Timers;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using System.Threading.Channels;

namespace CylaRex.Views
{
    public partial class SimulationPage2 : ContentPage
    {
        /// <summary>
        /// Recreates the whole page from the current blocks on each call instead of updating it in
        /// place, so widgets for removed blocks disappear.
        /// </summary>
        private void RebuildWebPage()
        {
            HookWebPage();
            WebPageStack.Children.Clear();
            // Cleared together with the stack so the name-to-label map never keeps labels that are
            // no longer on the page.
            _webShowLabels.Clear();
            var all = AllBlocks(_blocks).ToList();
            // Only the first WifiStart block names the network; any later ones are ignored.
            var wifi = all.FirstOrDefault(b => b.BlockType == CodeBlockType.WifiStart);
            WebPageStack.Children.Add(new Label
            {
                Text = wifi != null ? "📶  " + wifi.WifiName : "📶  —",
                FontFamily = "TajawalBold", FontSize = 16,
                TextColor = Theme.Silkscreen,
            });
            // The address shown is a fixed string and does not depend on any block.
            WebPageStack.Children.Add(new Label
            {
                Text = "http://192.168.4.1",
                FontFamily = "Mono", FontSize = 11,
                TextColor = Theme.SilkscreenDim,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalOptions = LayoutOptions.End,
            });
            // With no network block, a hint is shown, but control and value rows are still built
            // below it.
            if (wifi == null)
                WebPageStack.Children.Add(new Label
                {
                    Text = "حط بلوك «WiFi network» من فئة واي فاي عشان الصفحة تشتغل.",
                    FontFamily = "Tajawal", FontSize = 13,
                    TextColor = Theme.SilkscreenDim, LineBreakMode = LineBreakMode.WordWrap,
                });
            // Tracks control names already placed, so that each name gets one widget.
            HashSet<string> addAdded = new HashSet<string>();
            foreach (var b in all.Where(b => b.BlockType == CodeBlockType.WebControl))
            {
                // HashSet.Add returns false for a repeat, so two WebControl blocks named "led"
                // yield one widget, built from the first block's kind. Blank names are skipped.
                if (string.IsNullOrWhiteSpace(b.WebName) || !addAdded.Add(b.WebName)) continue;
                WebPageStack.Children.Add(MakeWebControl(b.WebName, b.WebKind));
            }
            // Distinct collapses repeated WebShow blocks, so two blocks showing "temp" produce a
            // single row.
            var shown = all.Where(b => b.BlockType == CodeBlockType.WebShow)
                .Select(b => b.WebName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct();
            foreach (var name in shown)
            {
                // Each value label starts at "0" until something writes to it.
                var lbl = new Label { Text = "0", FontFamily = "Mono", FontSize = 16,
                    TextColor = Theme.Amber, FlowDirection = FlowDirection.LeftToRight };
                // Keyed by name, so each shown name maps to exactly one label. A name may also
                // have a control widget, because the two sets are deduplicated separately.
                _webShowLabels[name] = lbl;
                WebPageStack.Children.Add(Card(new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    Children =
                    {
                        new Label { Text = name, FontFamily = "Tajawal", FontSize = 14, TextColor = Theme.Silkscreen, VerticalOptions = LayoutOptions.Center },
                        Col1(lbl),
                    },
                }));
            }
            // The final hint appears only when a network exists but the page has neither controls
            // nor shown values.
            if (addAdded.Count == 0 && _webShowLabels.Count == 0 && wifi != null)
                WebPageStack.Children.Add(new Label
                {
                    Text = "ضيف أزرار ومفاتيح بـ «add to page»، وقيم بـ «show on page».",
                    FontFamily = "Tajawal", FontSize = 13,
                    TextColor = Theme.SilkscreenDim, LineBreakMode = LineBreakMode.WordWrap,
                });
        }

        /// <summary>
        /// Sets the attached Grid.Column on the view and returns the same view, so it can be placed
        /// inline inside a Children initializer.
        /// </summary>
        private static View Col1(View v) { Grid.SetColumn(v, 1); return v; }

        // Design system: rounded card/card-raised surfaces, no hairline borders.
        private static Border Card(View content) => new Border
        {
            Content = content,
            Padding = new Thickness(12, 10),
            BackgroundColor = Theme.BoardSurface,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
        };

        /// <summary>
        /// Seeds the engine with the remembered value for the name before building the widget, so
        /// the widget's starting look and the engine agree. TryGetValue leaves cur at 0 when the
        /// name has no stored value.
        /// </summary>
        private View MakeWebControl(string name, WebControlKind kind)
        {
            _webValues.TryGetValue(name, out int cur);
            _engine.SetWebValue(name, cur);
            switch (kind)
            {
                // A momentary button: the engine holds 1 only while it is held down, and drops
                // back to 0 on release.
                case WebControlKind.Button:
                    {
                        var b = new Button { Text = name, FontFamily = "TajawalBold", FontSize = 15,
                            HeightRequest = 48, CornerRadius = 10,
                            BackgroundColor = Theme.BoardRaised,
                            TextColor = Theme.Silkscreen };
                        b.Pressed += (_, _) => _engine.SetWebValue(name, 1);
                        b.Released += (_, _) => _engine.SetWebValue(name, 0);
                        return b;
                    }
                // The slider runs from 0 to 255 and starts at the seeded value. Each change is
                // rounded with Math.Round's default to-even rule (127.6 becomes 128, 126.5 becomes
                // 126) before the label and the engine are both updated.
                case WebControlKind.Slider:
                    {
                        var value = new Label { Text = cur.ToString(), FontFamily = "Mono", FontSize = 14,
                            TextColor = Theme.Amber, FlowDirection = FlowDirection.LeftToRight };
                        var s = new Slider { Minimum = 0, Maximum = 255, Value = cur,
                            FlowDirection = FlowDirection.LeftToRight,
                            MinimumTrackColor = Theme.Teal, ThumbColor = Theme.Teal };
                        s.ValueChanged += (_, e) => { int v = (int)Math.Round(e.NewValue); value.Text = v.ToString(); _engine.SetWebValue(name, v); };
                        return Card(new VerticalStackLayout { Spacing = 4, Children =
                        {
                            new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                                Children = { new Label { Text = name, FontFamily = "Tajawal", FontSize = 14, TextColor = Theme.Silkscreen }, Col1(value) } },
                            s
                        } });
                    }
                // Any kind other than Button or Slider is drawn as a toggle switch.
                default: // Switch
                    {
                        bool on;
                        var b = new Button { Text = name, FontFamily = "TajawalBold", FontSize = 15,
                            HeightRequest = 48, CornerRadius = 10 };
                        // Reads the state back from the engine rather than a local flag, so the
                        // colours follow the engine value. It also assigns on, which the click
                        // handler reads.
                        void Paint()
                        {
                            on = _engine.GetWebValue(name) != 0;
                            b.BackgroundColor = on ? Theme.Teal : Theme.BoardRaised;
                            b.TextColor = on ? Theme.BoardDeep : Theme.Silkscreen;
                        }
                        // Must run before the click handler is attached: it paints the starting
                        // colours and gives on a value.
                        Paint();
                        // Writes the opposite of the last painted state, then repaints from the
                        // engine. Starting from 0, a click writes 1 and the button turns teal.
                        b.Clicked += (_, _) => { _engine.SetWebValue(name, on ? 0 : 1); Paint(); };
                        return b;
                    }
            }
        }

        /// <summary>
        /// The requested drawer width, not a measured one.
        /// </summary>
        private double DrawerWidth => CodeDrawer.WidthRequest;

        // ── Constructors ───────────────────────────────────────────

        /// <summary>
        /// Convenience constructor used on navigation when no project is supplied.
        /// </summary>
        public SimulationPage2() : this(PreferredBoardForBlank()) { }

        /// <summary>Student entry point — opens with the challenge's blank board.</summary>
        public SimulationPage2(Challenge challenge) : this((Project)null)
        {
            // Set after the chained constructor has built the page and the default circuit, so the
            // banner can be added to an existing layout.
            _challenge = challenge;
            InjectChallengeBanner();
        }

        /// <summary>Teacher test-solve — same free sandbox, with a back banner.</summary>
        public SimulationPage2(CircuitChallenge classChallenge) : this((Project)null)
        {
            _classChallenge = classChallenge;
            InjectClassChallengeBanner();
        }

        /// <summary>Student: open a class circuit challenge. With the yellow step
        /// guide (مسار الدرس الملوّن) when it has steps; free play otherwise.
        /// Tournament puzzles always use the creative free test.</summary>
        public SimulationPage2(CircuitChallenge classChallenge, bool guided) : this((Project)null)
        {
            _classChallenge = classChallenge;
            // The guided step guide is used only when requested, when steps exist and when the
            // challenge has no TournamentId. In every other case the challenge opens with the
            // plain class banner.
            if (guided && classChallenge.HasGuidedSteps && classChallenge.TournamentId == null)
            {
                _guided = true;
                _guidedSteps = classChallenge.GuidedSteps;
                InjectGuidedBanner();
            }
            else
                InjectClassChallengeBanner();
        }

        /// <summary>Editing a student's circuit challenge solution: the reference
        /// circuit supplies the parts; the blocks start EMPTY for the teacher to
        /// build. The 💾 button publishes the changes back to that student.</summary>
        public SimulationPage2(Project reference, CircuitChallenge editTarget, string classCode) : this(reference)
        {
            // The reference project is already restored by the chained constructor; these fields
            // only mark the page as editing a class student's solution.
            _editTarget = editTarget;
            _editClassCode = classCode;
            ProjectNameLabel.Text = "✏️ حل تحدي «" + editTarget.Title + "»";
            TeacherChallengeBtn.Text = "💾";
            ToolTipProperties.SetText(TeacherChallengeBtn, "حفظ التعديلات على حل التحدي");
        }

        /// <summary>Editing a tournament puzzle's official solution — same
        /// mechanics as class edits, published to the cloud instead.</summary>
        public SimulationPage2(Project reference, TournamentService.Tournament tournament, SkillLevel level) : this(reference)
        {
            // Both edit modes fill _editTarget. A non-null _editTournament together with
            // _editLevel marks the tournament variant, and _editClassCode stays unset here.
            _editTarget = tournament.Challenge;
            _editTournament = tournament;
            _editLevel = level;
            ProjectNameLabel.Text = "✏️ حل بطولة «" + tournament.Title + "»";
            TeacherChallengeBtn.Text = "💾";
            ToolTipProperties.SetText(TeacherChallengeBtn, "حفظ التعديلات على حل البطولة");
        }

        /// <summary>Teacher review: load a student's saved solution circuit,
        /// view-only.</summary>
        public SimulationPage2(Project studentSolution, string viewTitle) : this(studentSolution)
        {
            // The solution is restored by the chained constructor first; the view-only flag is set
            // afterwards.
            _viewOnly = true;
            ProjectNameLabel.Text = "👁 " + viewTitle;
        }

        /// <summary>Teacher / tournament lesson editor: the solution circuit is
        /// built free; 🧩 sends the blocks back through the callback (recipe
        /// save → students get the minimized block puzzle).</summary>
        public SimulationPage2(Project generatedCircuit, string title,
            Action<List<CodeBlock>, List<string>> onCodeReturn) : this(generatedCircuit)
        {
            // Holds the callback that 🧩 uses to hand back a block list and a string list.
            _codeReturn = onCodeReturn;
            ProjectNameLabel.Text = "🧩 " + title;
        }

        /// <summary>Main constructor.  Passing a non-null project skips the default circuit.</summary>
        /// <param name="project">The project to open, or null to start a fresh session.</param>
        public SimulationPage2(Project project)
        {
            // Preferences are read before InitializeComponent, so the fields are ready when the
            // page is built.
            _useBlockly = Preferences.Default.Get(BlocklyPrefKey, true);

            _codeText = "";
            _textLastParsed = "";
            _liveLines = Array.Empty<string>();
            _liveOpen = Preferences.Default.Get("code_live_open", true);
            // A stored font size outside the range is pulled to the nearest bound; a value above
            // MaxCodeFont becomes MaxCodeFont.
            _codeFontPx = Math.Clamp(Preferences.Default.Get("code_font_px", DefaultCodeFont),
                MinCodeFont, MaxCodeFont);

            _suppressDirty = true; // Initial layout/restore must not mark unsaved changes
            InitializeComponent();
            InitAiBridge();

            // ── Wire controller & simulation ──────────────────────
            _controller = new CanvasController(_engine);
            _controller.DeleteRequested += ConfirmDeleteSelected;
            _controller.PinChoiceRequested += OnPinChoiceRequested;
            CircuitCanvas.Attach(_controller);
            // Native pin-tap pipeline → the controller's existing empty-pin menu
            // (pan/pinch untouched).
            CircuitCanvas.PinTouched += OnCanvasPinTouched;
            _controller.TextPlacementRequested += OnTextPlacementRequested;

            _controller.WireTopologyChanged += OnWireTopologyChanged;

            _engine.SerialDataSent += OnSerialDataReceived;
            _engine.PwmOutOfRange += OnPwmOutOfRange;

            // Oscilloscope binding.
            OscView.Drawable = _oscDrawable;
            BuildOscPinButtons();
            if (_engine.Arduino != null)
            {
                // Removing the handler before adding it leaves exactly one subscription on the
                // Arduino's pin event, even if it was already attached.
                _engine.Arduino.PinStateChanged -= OnArduinoPinStateChanged;
            }
            if (_engine.Arduino != null)
            {
                _engine.Arduino.PinStateChanged += OnArduinoPinStateChanged;
            }

            // ── Undo / Redo state tracking ────────────────────────
            _controller.UndoRedoStateChanged += UpdateUndoRedoButtons;
            _controller.ComponentListChanged += OnComponentListChanged;
            UpdateUndoRedoButtons();
            ThemeBtn.Text = CanvasThemePalette.Icon(_controller.Theme);
            BackgroundColor = CanvasThemePalette.Background(_controller.Theme);
            SizeChanged += (_, __) => CircuitCanvas.Invalidate();
            UpdateBlocksUndoRedoButtons();
            RefreshFavoriteStars();
            RefreshWebPageButton();

            // ── Restore or create default circuit/session ───────────
            if (project != null)
            {
                _currentProject = project;
                // A supplied project replaces the default circuit: parts, wires, code blocks and
                // notes all come from it, and a null Notes becomes empty text.
                _controller.RestoreCircuit(project);
                RestoreCodeBlocks(project);
                NoteEditor.Text = project.Notes ?? "";
            }
            else
            {
                SetupDefaultCircuit();
                // Provide a minimal code structure
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
                _blocks.Add(new CodeBlock { BlockType = CodeBlockType.Forever, Order = 1 });
                RebuildCodeUI();
            }

            // When layout changes, rebuild positions if blocks exist
            DynamicBlocks.SizeChanged += OnDynamicBlocksSizeChanged;

            // Dirty suppression ends only after the restore or the default setup is finished.
            _suppressDirty = false;

            // After initialisation, mark any later wire change as dirty.
            _controller.WireTopologyChanged += MarkDirty;

            // Set in the main constructor, so it applies in every mode; the edit constructors only
            // change the same button's text and tooltip afterwards.
            TeacherChallengeBtn.IsVisible = ClassroomService.Instance.IsTeacher;
            ApplyPinChoiceButtonLook();
            FloatCtrlStack.IsVisible = true;
        }

        // ── Public helpers ─────────────────────────────────────────

        /// <summary>Returns a deep copy of all code blocks (tree structure preserved).</summary>
        public List<CodeBlock> GetCodeBlocks()
        {
            // A JSON round trip gives a deep copy: callers can change the result without touching
            // _blocks, but only members that System.Text.Json serialises carry over. A null result
            // from deserialisation becomes an empty list.
            var json = System.Text.Json.JsonSerializer.Serialize(_blocks);
            return System.Text.Json.JsonSerializer.Deserialize<List<CodeBlock>>(json) ?? new List<CodeBlock>();
        }
    }
}
