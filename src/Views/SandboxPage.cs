/*
 * Lets the user build a new custom challenge or edit an existing one, then stores it through the
 * custom challenge service and leaves the page. An existing challenge is copied by serializing it
 * to JSON and reading it back. Text, time, difficulty and robot choices go into that copy only on
 * save. Arena choice and obstacle edits change its CustomArena at once.
 */
using System.Text.Json;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// Sandbox: makes a custom arena challenge, or edits one, and saves it through
/// CustomChallengeService. The edits work on a copy until saved.
/// </summary>
public sealed class SandboxPage : ContentPage
{
    // Arena ids ChallengeLibrary.GetArena builds.
    private static readonly string[] ArenaIds =
    {
        "empty_small", "empty_large", "straight_line", "curved_line", "zigzag_line",
        "single_obstacle", "obstacle_course", "line_obstacle", "maze",
    };
    // Robot choices ChallengesPage.BuildCustomConfig knows.
    private static readonly (string Id, string Name)[] Configs =
    {
        ("basic", "أساسي"), ("linefollower", "متتبع خط (IR)"), ("obstacle", "مسافة (Ultrasonic)"),
        ("full", "كامل"), ("qtr", "QTR-8"),
    };

    /// <summary>
    /// True when no challenge was passed in; at save it picks AddAsync over UpdateAsync.
    /// </summary>
    private readonly bool _isNew;
    private readonly Challenge _challenge;
    private readonly Entry _title, _desc, _time, _obsX, _obsY;
    private readonly Picker _arenaPicker, _configPicker, _difficulty;
    private readonly Label _obstaclesLbl;

    public SandboxPage(Challenge? challenge = null)
    {
        Title = "تحدي مخصص";
        FlowDirection = FlowDirection.RightToLeft;
        _isNew = challenge == null;
        // A new id is "custom_" plus the first 8 hex digits of a GUID in "N" format.
        _challenge = challenge == null
            ? new Challenge
            {
                Id = "custom_" + Guid.NewGuid().ToString("N")[..8],
                ArenaId = ArenaIds[0],
                CustomArena = ChallengeLibrary.GetArena(ArenaIds[0]),
                Goals = new() { new GoalCondition { Type = GoalType.ReachGoalZone } },
                IsCustom = true,
            }
            : JsonSerializer.Deserialize<Challenge>(JsonSerializer.Serialize(challenge))!;
        // Gives a challenge with no arena one built from its ArenaId, so the later CustomArena!
        // uses have an object to work on.
        _challenge.CustomArena ??= ChallengeLibrary.GetArena(_challenge.ArenaId);

        _title = new Entry { Placeholder = "اسم التحدي", Text = _challenge.TitleAr };
        _desc = new Entry { Placeholder = "الوصف", Text = _challenge.DescAr };
        _time = new Entry { Keyboard = Keyboard.Numeric, Text = _challenge.TimeLimitSeconds.ToString() };
        // Out-of-range difficulty is clamped before the shift to an index: 0 gives index 0 and 5
        // gives index 2.
        _difficulty = new Picker { Title = "الصعوبة", ItemsSource = new[] { "1", "2", "3" },
            SelectedIndex = Math.Clamp(_challenge.Difficulty, 1, 3) - 1 };
        _configPicker = new Picker { Title = "الروبوت", ItemsSource = Configs.Select(c => c.Name).ToList(),
            SelectedIndex = Math.Max(0, Array.FindIndex(Configs, c => c.Id == _challenge.CustomConfigChoice)) };
        _arenaPicker = new Picker { Title = "الساحة", ItemsSource = ArenaIds,
            SelectedIndex = Math.Max(0, Array.IndexOf(ArenaIds, _challenge.ArenaId)) };
        // Choosing another arena starts from that arena's layout.
        _arenaPicker.SelectedIndexChanged += (_, _) =>
        {
            // Skips the -1 index a cleared selection reports.
            if (_arenaPicker.SelectedIndex < 0) return;
            _challenge.ArenaId = ArenaIds[_arenaPicker.SelectedIndex];
            // Replaces the whole arena, so obstacles added earlier are dropped.
            _challenge.CustomArena = ChallengeLibrary.GetArena(_challenge.ArenaId);
            ShowObstacles();
        };

        _obsX = new Entry { Placeholder = "X سم", Keyboard = Keyboard.Numeric };
        _obsY = new Entry { Placeholder = "Y سم", Keyboard = Keyboard.Numeric };
        _obstaclesLbl = new Label();
        var addObs = new Button { Text = "＋ عائق" };
        addObs.Clicked += OnAddObstacle;
        var clearObs = new Button { Text = "مسح العوائق" };
        clearObs.Clicked += (_, _) => { _challenge.CustomArena!.Obstacles.Clear(); ShowObstacles(); };
        var save = new Button { Text = "💾 حفظ" };
        save.Clicked += OnSave;
        // Sets the count label before the page is first shown.
        ShowObstacles();

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 8, Padding = new Thickness(16),
                Children =
                {
                    _title, _desc,
                    new Label { Text = "الوقت (ثانية)" }, _time,
                    _difficulty, _configPicker, _arenaPicker,
                    _obstaclesLbl,
                    new HorizontalStackLayout { Spacing = 6, Children = { _obsX, _obsY, addObs, clearObs } },
                    save,
                }
            }
        };
    }

    private void ShowObstacles() =>
        _obstaclesLbl.Text = $"العوائق: {_challenge.CustomArena!.Obstacles.Count}";

    // Adds a 20 cm box at the typed point, kept inside the arena.
    private async void OnAddObstacle(object? sender, EventArgs e)
    {
        var arena = _challenge.CustomArena!;
        // Parsing uses the current culture's number format.
        if (!float.TryParse(_obsX.Text, out var x) || !float.TryParse(_obsY.Text, out var y))
        {
            await DisplayAlertAsync("العائق", "اكتب مكان العائق بالأرقام.", "حسناً");
            return;
        }
        const float size = 20f;
        // The clamp keeps the whole 20 cm box inside the arena: x = 500 in a 300 cm wide arena
        // gives 280, and a negative x gives 0.
        arena.Obstacles.Add(new ArenaObstacle
        {
            X = Math.Clamp(x, 0, arena.Width - size), Y = Math.Clamp(y, 0, arena.Height - size),
            Width = size, Height = size,
        });
        // Clears both fields so the next obstacle starts empty.
        _obsX.Text = _obsY.Text = "";
        ShowObstacles();
    }

    private async void OnSave(object? sender, EventArgs e)
    {
        // A null or whitespace-only title counts as empty.
        var title = _title.Text?.Trim() ?? "";
        if (title.Length == 0)
        {
            await DisplayAlertAsync("تحدي مخصص", "اكتب اسم التحدي الأول.", "حسناً");
            return;
        }
        // The Arabic and plain fields get the same text.
        _challenge.TitleAr = _challenge.Title = title;
        _challenge.DescAr = _challenge.Description = _desc.Text?.Trim() ?? "";
        // A time that is not a number, or is 0 or less, keeps the previous limit.
        if (int.TryParse(_time.Text, out var secs) && secs > 0) _challenge.TimeLimitSeconds = secs;
        _challenge.Difficulty = _difficulty.SelectedIndex + 1;
        // Max maps an index of -1 to the first choice.
        _challenge.CustomConfigChoice = Configs[Math.Max(0, _configPicker.SelectedIndex)].Id;
        if (_isNew) await CustomChallengeService.Instance.AddAsync(_challenge);
        else await CustomChallengeService.Instance.UpdateAsync(_challenge);
        // The page closes only after the service call finishes.
        await Navigation.PopAsync();
    }
}
