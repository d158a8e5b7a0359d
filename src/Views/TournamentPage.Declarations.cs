using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

// The page's core: state, constructor, appearing with the countdown, level and avatar helpers.
public partial class TournamentPage : ContentPage
{
    /// <summary>Preference that shows or hides the student's photo on the certificate.</summary>
    const string ShowPhotoPrefKey = "tcert_show_photo";

    TournamentService.Tournament? _tournament;
    SkillLevel _level;
    List<TournamentService.TournamentScore> _board = new();
    /// <summary>-1 = no successful submission.</summary>
    int _myPoints = -1;
    SeasonService.Season? _season;
    List<SeasonService.SeasonStanding> _seasonBoard = new();
    /// <summary>1-based rank on the board; 0 = not ranked.</summary>
    int _myRank;
    int _entrants;
    string _boardFilter = "";
    Entry? _boardSearch;
    bool _boardShowAll;
    bool _rehearsing;
    string? _lastRehearsalReport;
    string? _myViolationReason;
    readonly CircleImageDrawable _avatarDrawable = new();
    /// <summary>Path of the photo now held by _avatarDrawable; null = reload on the next render.</summary>
    string? _avatarImgPath;
    bool _isPickingCertPhoto;
    IDispatcherTimer? _countdownTimer;

    public TournamentPage()
    {
        InitializeComponent();
        CertAvatarView.Drawable = _avatarDrawable;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // العدّاد بيتحدّث كل ثانية طول ما الصفحة ظاهرة
        _countdownTimer ??= Dispatcher.CreateTimer();
        _countdownTimer.Interval = TimeSpan.FromSeconds(1);
        _countdownTimer.Tick -= OnCountdownTick;
        _countdownTimer.Tick += OnCountdownTick;
        _countdownTimer.Start();
        try { await LoadAsync(); } catch { }
        // راجع من بروفة المعلم ⇒ سجل البروفة
        await ShowRehearsalReportIfAnyAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _countdownTimer?.Stop();
    }

    void OnCountdownTick(object? sender, EventArgs e) => UpdateCountdown();

    /// <summary>مستوى البطولة: مستوى الطالب (أو أول فصل للمعلم)، والمعلم بلا فصول يبدأ بالمبتدئ.</summary>
    void SetupLevelUi()
    {
        _level = ClassroomService.Instance.MyLevel ?? SkillLevel.Beginner;
        Title = "🏆 بطولة " + _level.NameAr();
    }

    /// <summary>صورة الطالب للشهادة: الصورة المحفوظة (تتحمّل مرّة لكل مسار)، وإلا الأفاتار الافتراضي (بدون صورة).</summary>
    Microsoft.Maui.Graphics.IImage? GetAvatarImage(string? path, bool hasCustom)
    {
        if (!hasCustom) { _avatarImgPath = null; return null; }
        if (_avatarImgPath == path && _avatarDrawable.Image is { } cached) return cached;
        _avatarImgPath = path;
#if WINDOWS
        try
        {
            using var s = File.OpenRead(path!);
            return Microsoft.Maui.Graphics.Platform.PlatformImage.FromStream(s);
        }
        catch { _avatarImgPath = null; return null; }
#else
        // The plain .NET build of Maui.Graphics has no image decoder.
        return null;
#endif
    }
}
