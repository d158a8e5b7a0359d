/*
 * Presents the home screen's daily tip, the player's level and XP, and four navigation commands.
 * Tip text is read from one tip object fetched when the view-model is built. Level, XP and the XP
 * threshold are notifying properties. AddXP is the path that advances them and also raises the
 * derived labels, which none of the setters raise. The navigation commands pass a route string to
 * the delegate supplied by the caller.
 */
namespace CylaRex.ViewModels;

/// <summary>
/// Home screen view-model — exposes the daily tip, XP / level state and nav commands.
/// </summary>
public class HomeViewModel : BaseViewModel
{
    private int _level = 1;
    private int _xp = 50;
    private int _xpToNextLevel = 200;
    private readonly Action<string> _navigate;
    /// <summary>
    /// The tip is fetched once, when the object is constructed, and none of the tip properties
    /// raise change notifications, so the shown tip stays fixed for the life of this view-model.
    /// </summary>
    private readonly CylaRex.Services.Tip _tip = CylaRex.Services.TipsService.GetDailyTip();

    /// <summary>Top eyebrow line — e.g. "TIP · DIGITALWRITE()".</summary>
    public string DailyTipName  => "TIP · " + _tip.Name;
    /// <summary>Arabic title.</summary>
    public string DailyTipTitle => _tip.TitleAr;
    /// <summary>Long Arabic summary.</summary>
    public string DailyTipAr    => _tip.Ar;
    /// <summary>Technical example block.</summary>
    public string DailyTipTech  => _tip.Tech;
    /// <summary>
    /// This checks only for null, so an empty Tech string still counts as present.
    /// </summary>
    public bool   HasDailyTipTech => _tip.Tech is not null;
    /// <summary>English summary.</summary>
    public string DailyTipEn    => _tip.En;

    public int Level
    {
        get => _level;
        set => SetProperty(ref _level, value);
    }

    public int XP
    {
        get => _xp;
        set => SetProperty(ref _xp, value);
    }

    /// <summary>
    /// XpProgress divides XP by this value, and XpLabel shows it as the denominator.
    /// </summary>
    public int XpToNextLevel
    {
        get => _xpToNextLevel;
        set => SetProperty(ref _xpToNextLevel, value);
    }

    /// <summary>XP progress bar 0.0 → 1.0.</summary>
    public double XpProgress => (double)XP / XpToNextLevel;

    /// <summary>Legacy text format: "LV 1  |  50 XP".</summary>
    public string XpProgressText => $"LV {Level}  |  {XP} XP";

    // ── Headline-specific labels (modern UI) ────────────────────────
    /// <summary>Hero eyebrow label: "LV 3".</summary>
    public string LevelLabel => $"LV {Level}";
    /// <summary>Hero eyebrow item: "340 / 500 XP".</summary>
    public string XpLabel    => $"{XP} / {XpToNextLevel} XP";

    public RelayCommand NavigateToSimulationCommand { get; }
    public RelayCommand NavigateToTutorialsCommand { get; }
    public RelayCommand NavigateToChallengesCommand { get; }
    public RelayCommand NavigateToProjectsCommand { get; }

    /// <summary>
    /// The caller owns navigation. Each command only hands its fixed route name to this delegate.
    /// </summary>
    public HomeViewModel(Action<string> navigate)
    {
        _navigate = navigate;
        NavigateToSimulationCommand = new RelayCommand(() => _navigate("simulation2"));
        NavigateToTutorialsCommand  = new RelayCommand(() => _navigate("tutorials"));
        NavigateToChallengesCommand = new RelayCommand(() => _navigate("challenges"));
        NavigateToProjectsCommand   = new RelayCommand(() => _navigate("projects"));
    }

    /// <summary>
    /// A single call can raise Level by at most one. Example: XP 150 plus 100 gives 250, which
    /// reaches 200, so XP becomes 50, Level becomes 2 and the threshold becomes 300. Any surplus
    /// beyond the new threshold simply stays in XP.
    /// </summary>
    public void AddXP(int amount)
    {
        XP += amount;
        if (XP >= XpToNextLevel)
        {
            XP -= XpToNextLevel;
            Level++;
            // The cast truncates the product, so the threshold runs 200, 300, 450, 675, 1012.
            XpToNextLevel = (int)(XpToNextLevel * 1.5);
        }
        // The four derived properties are not raised by the XP and Level setters, so they are
        // refreshed here. Setting Level or XP directly from elsewhere leaves these labels stale.
        OnPropertyChanged(nameof(XpProgress));
        OnPropertyChanged(nameof(XpProgressText));
        OnPropertyChanged(nameof(LevelLabel));
        OnPropertyChanged(nameof(XpLabel));
    }
}
