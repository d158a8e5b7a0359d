/*
 * Builds the home screen's tile sections from fixed data, sends tile taps to page-opening
 * handlers, and keeps the page's live parts current while it is visible. BuildTiles fills three
 * tile collections and wraps each in a section; OpenCommand maps a tile's route string to a
 * handler that opens a page. OnAppearing starts the animated background and repaints banners from
 * static snapshots that are kept across page instances. It then starts unawaited refreshes of tile
 * subtitles, banners and the connectivity check. OnDisappearing stops the timer and the
 * connectivity subscription, and width changes resize the tile grid and the XP bar.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CylaRex.Canvas;
using CylaRex.Services;
using CylaRex.ViewModels;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Views
{
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// Widths below 600 give one tile per row, widths below 1000 give two, and wider pages give
        /// three; OnPageSizeChanged applies this.
        /// </summary>
        const double TabletBreakpoint = 600;
        const double DesktopBreakpoint = 1000;

        /// <summary>
        /// Receives the route string of a tapped tile and passes it to Open.
        /// </summary>
        public ICommand OpenCommand { get; }

        /// <summary>
        /// Order matters here: RefreshTileStatusAsync edits PrimaryTiles[1] and [2] as the projects
        /// and challenges tiles, so reordering the Add calls in BuildTiles would retarget those
        /// subtitles.
        /// </summary>
        public ObservableCollection<HomeTile> PrimaryTiles { get; } = new();
        public ObservableCollection<HomeTile> LearnRows { get; } = new();
        public ObservableCollection<HomeTile> BuildRows { get; } = new();
        /// <summary>
        /// Each section holds one of the three tile collections as its Rows, so changes to a tile
        /// collection show through its section.
        /// </summary>
        public ObservableCollection<HomeSection> Sections { get; } = new();

        public HomePage()
        {
            // InitializeComponent must run first because the lines below touch named XAML elements
            // such as XpTrack and FooterVersionLbl.
            InitializeComponent();
            // The view model gets a callback that routes its navigation requests through
            // NavigateTo.
            BindingContext = new HomeViewModel(page => NavigateTo(page));
            OpenCommand = new Command<string>(Open);
            BuildTiles();
            // The tile basis depends on the page width, and the XP fill depends on the track's own
            // width, so both size events trigger a recompute.
            SizeChanged += OnPageSizeChanged;
            XpTrack.SizeChanged += (_, _) => UpdateXpBar();
            // الإصدار في الذيل من مصدر واحد — لا يُكتب أبداً في XAML.
            FooterVersionLbl.Text = $"V {AppMeta("DisplayVersion")} ({AppMeta("BuildNumber")})";
        }

        // --- البطاقات: تُولَّد من بيانات، والوجهات عند النقر لا تتغير ---
        static Color Token(string key) =>
            Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Colors.White;

        void BuildTiles()
        {
            // Colors come from application resources by key; Token returns white when a key is
            // missing or is not a Color, so the tiles still render.
            var teal = Token("Teal"); var tealSoft = Token("TealSoft");
            var copper = Token("Copper"); var copperSoft = Token("CopperSoft");
            var amber = Token("Amber"); var amberSoft = Token("AmberSoft");
            var led = Token("Led"); var ledSoft = Token("LedSoft");

            // الأقسام الثلاثة: ابدأ / تعلّم / ابنِ.
            PrimaryTiles.Add(new HomeTile { Title = "المحاكي", Subtitle = "ركّب دائرة وشغّلها",
                Code = "SIMULATOR", Glyph = "\uF2DB", Tint = teal, TintSoft = tealSoft, Route = "simulator" });
            PrimaryTiles.Add(new HomeTile { Title = "مشاريعي", Subtitle = "أعمالك المحفوظة",
                Code = "PROJECTS", Glyph = "\uF07C", Tint = copper, TintSoft = copperSoft, Route = "projects" });
            PrimaryTiles.Add(new HomeTile { Title = "التحديات", Subtitle = "اتحدى نفسك خطوة بخطوة",
                Code = "CHALLENGES", Glyph = "\uF091", Tint = amber, TintSoft = amberSoft, Route = "challenges" });
            PrimaryTiles.Add(new HomeTile { Title = "ساحة حرة", Subtitle = "جرّب بلا قيود",
                Code = "SANDBOX", Glyph = "\uF0C3", Tint = led, TintSoft = ledSoft, Route = "sandbox" });
            PrimaryTiles.Add(new HomeTile { Title = "Hasb CaldeLix", Subtitle = "مختبر الذكاء الاصطناعي: علّم روبوتك يتعلّم من الأمثلة",
                Code = "CALDELIX", Glyph = "\uE4E2", Tint = teal, TintSoft = tealSoft, Route = "caldelix",
                Badge = "جديد" });

            LearnRows.Add(new HomeTile { Title = "الدروس الأساسية", Subtitle = "تعلّم الأردوينو خطوة بخطوة",
                Code = "LESSONS", Glyph = "\uF518", Tint = teal, TintSoft = tealSoft, Route = "lessons" });
            LearnRows.Add(new HomeTile { Title = "مركز المراجعة", Subtitle = "راجع درسك مع Braralin",
                Code = "REVIEW", Glyph = "\uF5DC", Tint = teal, TintSoft = tealSoft, Route = "review" });

            BuildRows.Add(new HomeTile { Title = "اصنع بطلك", Subtitle = "ابنِ روبوت من مكوّنات أردوينو حقيقية",
                Code = "HERO", Glyph = "\uF544", Tint = copper, TintSoft = copperSoft, Route = "hero" });
            BuildRows.Add(new HomeTile { Title = "تحكم عن بعد", Subtitle = "جويستك بلوتوث لروبوتك الحقيقي",
                Code = "REMOTE", Glyph = "\uF11B", Tint = copper, TintSoft = copperSoft, Route = "remote" });
            BuildRows.Add(new HomeTile { Title = "باني المشاريع 3D", Subtitle = "صمّم مجسّم مشروعك وشاهده",
                Code = "BUILDER-3D", Glyph = "\uF1B2", Tint = copper, TintSoft = copperSoft, Route = "builder3d",
                Badge = "جديد" });

            // Kind selects the section's look and, for circuit only, the wide last-tile rule
            // below; Rows refers to the live collection rather than a copy.
            Sections.Add(new HomeSection { Ref = "J1", Title = "ابدأ", Code = "BREADBOARD · START",
                Kind = "circuit", Glyph = "\uF2DB", Accent = led, AccentSoft = ledSoft,
                AccentBody = Token("LedBody"), Rows = PrimaryTiles });
            Sections.Add(new HomeSection { Ref = "J2", Title = "تعلّم", Code = "DATASHEET · LEARN",
                Kind = "datasheet", Glyph = "\uF518", Accent = teal, AccentSoft = tealSoft,
                AccentBody = Token("TealBody"), Rows = LearnRows });
            Sections.Add(new HomeSection { Ref = "J3", Title = "ابْنِ", Code = "DWG · BUILD",
                Kind = "blueprint", Glyph = "\uF6E3", Accent = copper, AccentSoft = copperSoft,
                AccentBody = Token("CopperBody"), Rows = BuildRows });

            // Indexes are 1-based within each section. Example: the circuit section has five
            // tiles, an odd count, so only the fifth gets Wide set to true; the learn and build
            // sections are not circuit and get no wide tile.
            foreach (var s in Sections)
                for (int i = 0; i < s.Rows.Count; i++)
                {
                    s.Rows[i].Index = i + 1;
                    // في قطاع الدائرة الفردي تتمدد آخر بطاقة — يتساوى الصفان.
                    s.Rows[i].Wide = s.Kind == "circuit" && s.Rows.Count % 2 == 1 && i == s.Rows.Count - 1;
                }
        }

        /// <summary>
        /// Each case must match a Route value set in BuildTiles; an unknown or null route falls
        /// through the switch and does nothing. Handlers are called directly with this page as
        /// sender and empty event args, except caldelix, which gets null.
        /// </summary>
        void Open(string route)
        {
            switch (route)
            {
                case "simulator": OnStartSimulationClicked(this, EventArgs.Empty); break;
                case "projects": Button_Clicked(this, EventArgs.Empty); break;
                case "challenges": OnChallengesClicked(this, EventArgs.Empty); break;
                case "sandbox": OnSandboxClicked(this, EventArgs.Empty); break;
                case "lessons": OnLessonsClicked(this, EventArgs.Empty); break;
                case "review": OnSmartReviewTapped(this, EventArgs.Empty); break;
                case "hero": OnBuddyClicked(this, EventArgs.Empty); break;
                case "remote": OnJoystickClicked(this, EventArgs.Empty); break;
                case "builder3d": OnProjectBuilderClicked(this, EventArgs.Empty); break;
                case "caldelix": OnCaldeLixTapped(this, null); break;
            }
        }

        async void OnTeamTapped(object sender, TappedEventArgs e) =>
            await OpenAsync(() => new TeamPage(), nameof(TeamPage));

        /// <summary>
        /// Set while the action sheet is open so repeated taps do not stack sheets; finally clears
        /// it even if the sheet throws.
        /// </summary>
        bool _cupPicking;
        async void OnCupTapped(object sender, TappedEventArgs e)
        {
            if (_cupPicking) return;
            _cupPicking = true;
            try
            {
                // The choice is compared by its exact text, so each option label must stay
                // identical to its comparison below; cancel or a dismissed sheet matches neither,
                // and nothing opens.
                var ch = await DisplayActionSheetAsync(
                    "ArdSim Cup", "إلغاء", null,
                    "فريقي — الأدوار والتذكرة والفحص",
                    "الاستاد — ادخل غرفة المدرّب");
                if (ch == "فريقي — الأدوار والتذكرة والفحص") OnTeamTapped(sender, e);
                else if (ch == "الاستاد — ادخل غرفة المدرّب") OnStadiumTapped(sender, e);
            }
            catch { }       // DisplayActionSheetAsync ممكن يفشل (مفيش صفحة ظاهرة): مش فيتش
            finally { _cupPicking = false; }
        }

        // نحدّد المستشعرات الأمامية ليرى المدرّب الأرقام من البداية.
        bool _stadiumOpening;
        /// <summary>
        /// Guarded like the cup picker, so a double tap pushes only one page.
        /// </summary>
        async void OnStadiumTapped(object sender, TappedEventArgs e)
        {
            if (_stadiumOpening) return;
            _stadiumOpening = true;
            try
            {
                var cfg = new RobotConfig { Name = "روبوت الاستاد" };
                // Starts from the default slots of a new RobotConfig and fits ultrasonic sensors
                // at the three front positions; other slots keep what the config set.
                foreach (var sl in cfg.Slots)
                {
                    switch (sl.Position)
                    {
                        case SlotPosition.FrontFarLeft:
                        case SlotPosition.FrontCenter:
                        case SlotPosition.FrontFarRight:
                            sl.ComponentType = "Ultrasonic"; break;
                    }
                }
                var page = new RobotSimulationPage(cfg);
                await Navigation.PushAsync(page);
                // OpenStadium runs only after PushAsync has completed, so the page is already on
                // the navigation stack.
                page.OpenStadium();
            }
            catch { }
            finally { _stadiumOpening = false; }
        }

        // إحصائيات البطاقات — تُقرأ محلياً كل مرة تُفتح الرئيسية
        async Task RefreshTileStatusAsync()
        {
            try
            {
                // Each statistic has its own try block, so a failed project load does not skip the
                // challenge count; on failure a tile keeps its previous subtitle.
                var projects = await ProjectService.Instance.LoadAllAsync();
                var t = PrimaryTiles[1];
                // Separate cases for 1 and 2 give the Arabic singular and dual forms; from 3 up
                // the count is written in Arabic-Indic digits, so 5 becomes ٥ before the plural
                // phrase.
                t.Subtitle = projects.Count switch
                {
                    0 => "مفيش مشاريع محفوظة لسه",
                    1 => "مشروع واحد محفوظ",
                    2 => "مشروعان محفوظان",
                    _ => $"{Digits(projects.Count)} مشاريع محفوظة"
                };
            }
            catch { }

            try
            {
                // Loading is awaited before CompletedCount is read.
                await ChallengeProgressService.Instance.EnsureLoadedAsync();
                int done = ChallengeProgressService.Instance.CompletedCount;
                var t = PrimaryTiles[2];
                t.Subtitle = done switch
                {
                    0 => "اتحدى نفسك خطوة بخطوة",
                    1 => "أنهيت تحدياً واحداً",
                    2 => "أنهيت تحديين",
                    _ => $"أنهيت {Digits(done)} تحديات"
                };
            }
            catch { }
        }

        // إزالة الإيموجي من نص البانر: النظام يعرضها كأيقونات ملوّنة لا تتبع
        // لون النص. بعد الإزالة تُدمج المسافات المتجاورة.
        static string StripEmoji(string s)
        {
            // Null and empty both yield an empty string, so the result can go straight into a
            // label.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Runes are used instead of chars so that characters outside the basic plane, stored
            // as two UTF-16 chars, are tested as one code point.
            foreach (System.Text.Rune ru in s.EnumerateRunes())
            {
                int v = ru.Value;
                // Removes every code point from U+1F000 up, the U+2600–U+27BF symbol blocks,
                // variation selector U+FE0F and the zero-width joiner U+200D, so joined sequences
                // leave no leftovers.
                bool emoji = v >= 0x1F000 || (v >= 0x2600 && v <= 0x27BF)
                          || v == 0xFE0F || v == 0x200D;
                if (!emoji) sb.Append(ru.ToString());
            }
            // An emoji removed from between two words leaves two spaces, which are collapsed here
            // into one before the ends are trimmed.
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Maps each ASCII digit to the digit at the same offset from U+0660; other characters,
        /// such as a minus sign, pass through unchanged. Example: 12 becomes ١٢.
        /// </summary>
        static string Digits(int value) =>
            new string(value.ToString().Select(c => c >= '0' && c <= '9' ? (char)('\u0660' + (c - '0')) : c).ToArray());

        void OnPageSizeChanged(object sender, EventArgs e)
        {
            // Size events can fire with a zero width before layout, and those are skipped.
            if (Width <= 0) return;

            // Basis is a fraction of the row width. Example: a width of 800 is not below 600 but
            // is below 1000, so each tile gets 0.5 and two fit per row.
            double basis = Width < TabletBreakpoint ? 1.0
                         : Width < DesktopBreakpoint ? 0.5
                         : 1.0 / 3.0;

            // Only direct View children of TilesFlex get the basis, and it is reapplied on every
            // size change.
            foreach (var child in TilesFlex.Children.OfType<View>())
                FlexLayout.SetBasis(child, new Microsoft.Maui.Layouts.FlexBasis((float)basis, true));

            UpdateXpBar();
        }

        void UpdateXpBar()
        {
            // A zero track width means the track has not been laid out yet; the XpTrack size
            // handler calls this method again once it has.
            if (XpTrack.Width <= 0) return;
            double p = (BindingContext as ViewModels.HomeViewModel)?.XpProgress ?? 0;
            // Progress is clamped to 0..1 so the fill never exceeds the track. Example: a track
            // 200 wide with progress 0.35 gives a fill of 70, and progress 1.4 gives 200.
            XpFill.WidthRequest = XpTrack.Width * Math.Clamp(p, 0, 1);
        }

        // ========== بانرات حيّة: الصفحة الرئيسية تتحدّث بوصولها ==========

        // النداءات تُطلق من OnAppearing بلا انتظار؛ العداد يمنع طلبات موازية.
        bool _bannersLoading;

        /// <summary>
        /// Reads an assembly-level metadata attribute by key; a missing key yields an empty string,
        /// so the footer text still formats.
        /// </summary>
        static string AppMeta(string key) =>
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value ?? "";

        /// <summary>
        /// Created lazily once and afterwards only started and stopped, so repeated appearances
        /// reuse one timer with one Tick handler.
        /// </summary>
        Microsoft.Maui.Dispatching.IDispatcherTimer _liveTimer;
        readonly LiveCircuitDrawable _liveBg = new();

        void StartLiveBg()
        {
            if (LiveBg.Drawable == null) LiveBg.Drawable = _liveBg;
            if (_liveTimer == null)
            {
                _liveTimer = Dispatcher.CreateTimer();
                _liveTimer.Interval = TimeSpan.FromMilliseconds(42);
                // Each tick advances the animation by a fixed 0.042 seconds, matching the
                // interval, and then redraws; a late tick does not add extra time.
                _liveTimer.Tick += (_, _) => { _liveBg.Step(42 / 1000f); LiveBg.Invalidate(); };
            }
            _liveTimer.Start();
        }

        /// <summary>
        /// The async calls below are started without awaiting, so they keep running after
        /// OnAppearing returns and can finish in any order.
        /// </summary>
        protected override void OnAppearing()
        {
            StartLiveBg();
            CompetitionMaze.Resume();
            base.OnAppearing();

            CheckConnectivityAsync();
            LoadAvatar();
            RefreshSubscriptionBanner();
            UpdateXpBar();

            RefreshTileStatusAsync();
            ReviewService.TrackSessionAndMaybeAskAsync();
            RankWatcher.CheckAndNotifyAsync();
            TournamentService.Instance.FlushPendingAttemptsAsync();
            ClassroomService.Instance.FlushPendingAsync();
            // Cached banners are painted before the network refresh starts, so the last known
            // banners show at once, even offline.
            PaintCachedBanners();
            RefreshBannersAsync(false);
            HookConnectivity(true);
            MaybeShowWhatsNewAsync();
        }
        protected override void OnDisappearing()
        {
            // Pauses the background tick and the maze while the page is hidden and removes the
            // connectivity handler added in OnAppearing.
            _liveTimer?.Stop();
            CompetitionMaze.Pause();
            HookConnectivity(false);
            base.OnDisappearing();
        }

        void HookConnectivity(bool on)
        {
            try
            {
                // Unsubscribing first means that calling this twice with true still leaves a
                // single handler attached.
                Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
                if (on) Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
            }
            catch { }
        }

        void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Only a change to full internet access triggers a reload; losing access leaves the
            // banners as they are.
            if (e.NetworkAccess != NetworkAccess.Internet) return;
            // The refresh touches controls, so it is posted to the main thread.
            MainThread.BeginInvokeOnMainThread(() => RefreshBannersAsync());
        }

        /// <summary>
        /// These snapshots and hidden flags are static, so they outlive this page instance and let
        /// a new HomePage paint banners before any network call.
        /// </summary>
        static BannerSnapshot _examSnapshot;
        static (string, string)? _seasonSnapshot;
        static bool _seasonHidden;
        static bool _examHidden;
        string _examCode;
        string _examUrl = "https://sim-portal.example/exam";

        void PaintCachedBanners()
        {
            // A snapshot wins over the hidden flag; with neither, the banner keeps its current
            // visibility.
            if (_seasonSnapshot is var (st, ss))
            {
                SeasonBanner.IsVisible = true;
                SeasonBannerTitleLbl.Text = StripEmoji(st);
                SeasonBannerSubLbl.Text = StripEmoji(ss);
            }
            else if (_seasonHidden)
                SeasonBanner.IsVisible = false;

            // الامتحان المحفوظ نهايته معلومة: اللافتة تختفي عند انقضاء موعده ولو
            // التطبيق مفتوح من قبل.
            var ex = _examSnapshot;
            // EndAt is in Unix milliseconds, and 0 means no known end. Example: with EndAt at 1000
            // and the server clock at 1500, the snapshot is dropped and the exam is marked hidden,
            // so the else branch below hides the banner.
            if (ex != null && ex.EndAt > 0
                && new DateTimeOffset(ServerClock.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds() > ex.EndAt)
            {
                _examSnapshot = null;
                _examHidden = true;
            }
            if (_examSnapshot is { } e)
            {
                ExamBanner.IsVisible = true;
                ExamBannerTitleLbl.Text = e.Title;
                ExamBannerSubLbl.Text = e.Sub;
                ExamBannerActionLbl.Text = e.Action;
                // The code chip appears only when the snapshot asks for it, but the code and URL
                // are stored either way.
                ExamCodeChip.IsVisible = e.ShowCode;
                if (e.ShowCode) ExamCodeLbl.Text = e.Code;
                _examUrl = e.Url;
                _examCode = e.Code;
            }
            else if (_examHidden)
                ExamBanner.IsVisible = false;
        }

        async Task RefreshBannersAsync(bool userInitiated = false)
        {
            // The flag blocks overlapping refreshes from appearing, connectivity changes and
            // pull-to-refresh.
            if (_bannersLoading) return;
            // بلا نت لا تحميل تلقائي: تبقى اللافتات المخزّنة كما هي.
            if (!userInitiated && !AuthService.Instance.IsInternetAvailable) return;
            _bannersLoading = true;
            try
            {
                // The classroom level is refreshed before the banner loads start.
                await ClassroomService.Instance.RefreshMyLevelAsync();
                // An automatic refresh tries again after 2.5 seconds when either loader reports
                // failure, for at most two passes; a user-initiated refresh breaks after its first
                // pass.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var season = LoadSeasonBannerAsync();
                    var exam = LoadExamBannerAsync();
                    // Both loaders run at the same time, and their bool results report whether
                    // each one succeeded.
                    await Task.WhenAll(season, exam);
                    if ((season.Result && exam.Result) || userInitiated) break;
                    await Task.Delay(2500);
                }
            }
            catch { }
            finally
            {
                _bannersLoading = false;
                // The spinner is cleared in finally so it stops even when a load throws.
                HomeRefresh.IsRefreshing = false;
            }
        }

        // السحب للتحديث (Pull-To-Refresh)
        async void OnHomeRefreshing(object sender, EventArgs e)
        {
            // The userInitiated flag skips the offline check, so a pull always tries the network.
            LoadAvatar();
            RefreshSubscriptionBanner();
            await RefreshBannersAsync(userInitiated: true);
        }

        void LoadAvatar()
        {
            // نقرأ في كل مرة تظهر فيها الصفحة
            var path = AuthService.Instance.GetProfilePicturePath();
            // Falls back to the bundled avatar image when no path is stored or the file no longer
            // exists.
            HomeAvatarImg.Source = !string.IsNullOrEmpty(path) && File.Exists(path)
                ? ImageSource.FromFile(path) : "avatar.png";
        }

        // ========== فحص الاتصال وتنبيه عدم الاتصال ==========
        
        static bool _offlineAlertShownThisSession = false;

        /// <summary>
        /// Going online resets the static flag, so a later offline period can show the alert again;
        /// while offline, it shows at most once per session, and only when the service reports it
        /// is due.
        /// </summary>
        async Task CheckConnectivityAsync()
        {
            var auth = AuthService.Instance;
            if (auth.IsInternetAvailable)
            {
                auth.RecordOnlineTime();
                _offlineAlertShownThisSession = false;
            }
            else if (!_offlineAlertShownThisSession && auth.IsOfflineAlertDue)
            {
                _offlineAlertShownThisSession = true;
                // The alert is shown through the main thread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlertAsync("⚠️ تنبيه أماني",
                        $"لم يتم الاتصال بالإنترنت منذ {auth.OfflineDays()} أيام.\n\n" +
                        "يُنصح بالاتصال بالإنترنت بشكل دوري لضمان أمان حسابك وتحديث البيانات.",
                        "حسناً");
                });
            }
        }

        // ========== التنقل ==========

        bool _opening;

        async void NavigateTo(string page)
        {
            // Only the key simulation2 opens a page; any other key is ignored.
            if (page == "simulation2")
                await OpenAsync(() => new SimulationPage2(), nameof(SimulationPage2));
        }

        async void OnGuideClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new OnboardingPage(isFirstLaunch: false), nameof(OnboardingPage));
        async void OnStartSimulationClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new SimulationPage2(), nameof(SimulationPage2));
        async void Button_Clicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new ProjectsPage(), nameof(ProjectsPage));
        async void OnChallengesClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new ChallengesPage(), nameof(ChallengesPage));
        async void OnFreePlayClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new RobotBuilderPage(), nameof(RobotBuilderPage));
        async void OnSandboxClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new SandboxPage(), nameof(SandboxPage));
        async void OnJoystickClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new JoystickPage(), nameof(JoystickPage));
        async void OnProjectBuilderClicked(object sender, System.EventArgs e)
        {
            // The 3D builder is gated by subscription: without access, the upgrade prompt is shown
            // and no page opens.
            if (!SubscriptionService.Instance.CanUseProjectBuilder())
            {
                await SubscriptionService.Instance.ShowUpgradePromptAsync(Navigation, "باني المشاريع 3D");
                return;
            }
            await OpenAsync(() => new Builder3DLabPage(), nameof(Builder3DLabPage));
        }
        async void OnBuddyClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new BuddyBuilderPage(), nameof(BuddyBuilderPage));
        async void OnProfileClicked(object sender, System.EventArgs e) =>
            await OpenAsync(() => new ProfilePage(), nameof(ProfilePage));

        async void OnClassroomTabTapped(object sender, TappedEventArgs e) =>
            await OpenAsync(() => new ClassroomPage(), nameof(ClassroomPage));
    }
}
