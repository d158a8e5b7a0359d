/*
 * Builds a challenge menu page in code: a progress summary, circuit challenges published to the
 * student's joined class, circuit challenges a teacher published to their own classes, the
 * built-in challenges grouped by category, and the user's custom challenges. BuildUI clears the
 * list and rebuilds every card from the page's fields and stores, so any state change is shown by
 * calling it again. OnAppearing first waits for the progress and custom stores to load and
 * rebuilds. It then fetches classroom data and rebuilds again only if that data changed. Both
 * detail popups share one overlay: its content is cleared and refilled, then faded in, and
 * HideChallengePopup fades it out and hides it.
 */
using CylaRex.Helpers;
using CylaRex.Services;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class ChallengesPage : ContentPage
{
    /// <summary>
    /// Built-in challenges, fetched once in the constructor. Their order after grouping by category
    /// fixes each card's index, and that index drives the subscription check in MakeChallengeCard.
    /// </summary>
    private readonly List<Challenge> _challenges;
    /// <summary>
    /// Shared progress store. Every rebuild reads completion, stars and best results from it, so it
    /// must be loaded before cards can show real progress.
    /// </summary>
    private readonly ChallengeProgressService _progress;
    /// <summary>
    /// Store of user-made challenges. BuildUI reads all of them, and a card's delete button removes
    /// one from it before rebuilding the list.
    /// </summary>
    private readonly CustomChallengeService _custom;

    /// <summary>
    /// Ids of built-in challenges the joined class requires; a card whose Id is in this set gets
    /// the required badge. The set is replaced as a whole and never edited in place, so comparing
    /// it with a freshly fetched set detects changes.
    /// </summary>
    private HashSet<string> _classAssigned = new HashSet<string>();
    /// <summary>
    /// Circuit challenges published to the joined class, shown under their own header. It is
    /// emptied when the user has no joined class, so the section disappears.
    /// </summary>
    private List<CircuitChallenge> _classCircuitChallenges = new List<CircuitChallenge>();
    /// <summary>
    /// Circuit challenges from every active class of a teacher, each paired with the class name
    /// shown on its card. It is emptied when the user is not a teacher.
    /// </summary>
    private List<(CircuitChallenge Challenge, string ClassName)> _teacherCircuitChallenges = new List<(CircuitChallenge Challenge, string ClassName)>();
    /// <summary>
    /// Deadlines keyed by challenge Id. Both the assigned built-in cards and the class circuit
    /// cards look their deadline up here by Id.
    /// </summary>
    private Dictionary<string, DateTime> _classDeadlines = new Dictionary<string, DateTime>();

    /// <summary>
    /// Display data for each category: emoji, English name, Arabic name, and a hex color later
    /// parsed with Color.FromArgb. Only four categories have entries. Looking up any other category
    /// in MakeCategoryHeader, MakeChallengeCard or ShowChallengePopup throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ChallengeCategory, (string Emoji, string Name, string NameAr, string Color)> CategoryInfo = new()
    {
        [ChallengeCategory.BasicMovement] = ("🚗", "Basic Movement", "الحركة الأساسية", "#5FE3A6"),
        [ChallengeCategory.LineFollowing] = ("📏", "Line Following", "تتبع الخط", "#F0BB5C"),
        [ChallengeCategory.ObstacleAvoidance] = ("🧱", "Obstacle Avoidance", "تفادي العوائق", "#DE9358"),
        [ChallengeCategory.Mixed] = ("🧩", "Mixed Challenges", "تحديات مختلطة", "#4BE6EC"),
    };

    /// <summary>
    /// Renders once during construction, before the stores are known to be loaded. The first list
    /// can therefore show no progress until OnAppearing rebuilds it.
    /// </summary>
    public ChallengesPage()
    {
        InitializeComponent();
        _challenges = ChallengeLibrary.GetAll();
        _progress = ChallengeProgressService.Instance;
        _custom = CustomChallengeService.Instance;
        // Must come after _challenges, _progress and _custom are assigned, because BuildUI reads
        // all three.
        BuildUI();
    }

    /// <summary>
    /// Runs on every visit. This keeps the list current after returning from a simulation, the
    /// sandbox or the classroom page.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Both loads must finish before RefreshProgress. BuildUI reads completion data and
        // _custom.GetAll(), and awaiting both first keeps the rebuild from reading a store that is
        // not loaded yet.
        await _progress.EnsureLoadedAsync();
        await _custom.EnsureLoadedAsync();
        // Updates the header star count and rebuilds the whole list with the loaded progress.
        RefreshProgress();

        // Teacher-assigned pick-list badges — queried fresh each visit so
        // deadlines/assignments the teacher just changed show up right away.
        await RefreshClassAssignedAsync();
    }

    // Pulls the joined class's assignments + published circuit challenges +
    // deadlines, and any circuit challenges a teacher has published for their
    // own classes, and rebuilds the menu if anything changed since the last
    // visit.
    private async Task RefreshClassAssignedAsync()
    {
        // Any branch that replaces a field sets this flag. BuildUI then runs at most once per
        // call, however many parts changed.
        bool changed = false;

        // A null code means the user is in no class. In that case no student data is fetched and
        // any previously shown class data is dropped.
        string? classCode = ClassroomService.Instance.JoinedClassCode;
        if (classCode is null)
        {
            // Clears only when something is actually shown. Leaving a class therefore causes one
            // rebuild, and later visits without a class cause none.
            if (_classAssigned.Count > 0 || _classCircuitChallenges.Count > 0)
            {
                _classAssigned = new HashSet<string>();
                _classCircuitChallenges = new List<CircuitChallenge>();
                changed = true;
            }
        }
        else
        {
            // The three requests run one after another, each awaited before the next starts. A
            // failure in any of them propagates out of this method before any field is replaced.
            var ids = await ClassroomService.Instance.GetAssignedChallengesAsync(classCode);
            var circuitChs = await ClassroomService.Instance.GetCircuitChallengesAsync(classCode);
            var deadlines = await ClassroomService.Instance.GetDeadlinesAsync(classCode);
            // A set makes the comparison ignore the order and duplicates of the returned ids.
            var idSet = ids.ToHashSet();
            // Compares the counts first, then the Id sets. Example: old [A, B] and new [B, A] have
            // the same count and equal sets, so nothing changes; new [A, C] has a different set
            // and triggers a rebuild. Only Ids are compared, so a challenge whose other fields
            // change under the same Id is not seen as a change.
            bool circuitChanged = circuitChs.Count != _classCircuitChallenges.Count
                || !circuitChs.Select(c => c.Id).ToHashSet().SetEquals(_classCircuitChallenges.Select(c => c.Id));
            // A change is a different count, or any new key that is missing from the old map or
            // maps to a different time. Example: old {x: 10:00} and new {x: 11:00} have equal
            // counts but a different value, so this is true. Equal counts with every key matching
            // give false.
            bool deadlineChanged = deadlines.Count != _classDeadlines.Count
                || deadlines.Any(kv => !_classDeadlines.TryGetValue(kv.Key, out var d) || d != kv.Value);
            // All three fields are replaced together when any one differs. This keeps the assigned
            // ids, circuit list and deadlines from the same fetch.
            if (!idSet.SetEquals(_classAssigned) || circuitChanged || deadlineChanged)
            {
                _classAssigned = idSet;
                _classCircuitChallenges = circuitChs;
                _classDeadlines = deadlines;
                changed = true;
            }
        }

        // Teachers' own published-for-classes circuit challenges — these are
        // available regardless of whether the teacher happens to also be in a
        // class.
        if (ClassroomService.Instance.IsTeacher)
        {
            // Collected fresh on each call. The stored list is replaced only when the Id
            // comparison below finds a difference.
            var published = new List<(CircuitChallenge Challenge, string ClassName)>();
            // Classes are queried one at a time. A teacher with three active classes causes three
            // awaited requests in sequence.
            foreach (var cls in ClassroomService.Instance.GetActiveClasses())
            {
                var cs = await ClassroomService.Instance.GetCircuitChallengesAsync(cls.Code);
                // Pairs each challenge with the name of the class it came from. A challenge
                // published to two classes therefore appears twice, once for each class name.
                published.AddRange(cs.Select(c => (c, cls.Name)));
            }
            // Uses the same count-then-Id-set test as the class list. A class name that changes
            // while the Ids stay the same does not trigger a rebuild.
            bool publishedChanged = published.Count != _teacherCircuitChallenges.Count
                || !published.Select(p => p.Challenge.Id).ToHashSet()
                    .SetEquals(_teacherCircuitChallenges.Select(p => p.Challenge.Id));
            if (publishedChanged) { _teacherCircuitChallenges = published; changed = true; }
        }
        else if (_teacherCircuitChallenges.Count > 0)
        {
            // A non-teacher keeps no teacher entries. The list is cleared only when it is
            // non-empty, so there is no rebuild when nothing was shown.
            _teacherCircuitChallenges = new List<(CircuitChallenge Challenge, string ClassName)>();
            changed = true;
        }

        // A single rebuild covers student and teacher changes together.
        if (changed)
            BuildUI();
    }

    // Card for a circuit challenge the teacher published to one of their
    // classes; tapping it opens the circuit practice page.
    private View MakeTeacherCircuitCard(CircuitChallenge cc, string className)
    {
        // The stroke comes from the theme, unlike the student card, where it depends on a saved
        // best score.
        var card = new Border
        {
            Padding = new Thickness(14, 10),
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            BackgroundColor = Theme.BoardSurface,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        };
        var content = new VerticalStackLayout { Spacing = 3 };
        // Difficulty is drawn as that many filled stars. new string throws if Difficulty is
        // negative.
        content.Children.Add(new Label
        {
            Text = $"⚡ {cc.Title}  {new string('★', cc.Difficulty)}",
            TextColor = Colors.White, FontSize = 14, FontAttributes = FontAttributes.Bold,
        });
        content.Children.Add(new Label
        {
            Text = $"✅ منشور لفصل «{className}» — طلابك شايفينه دلوقتي. اضغط لتجربته بنفسك",
            TextColor = Theme.Led, FontSize = 11,
        });
        var tap = new TapGestureRecognizer();
        // Opens the practice page directly. Unlike the student circuit card, this card has no lock
        // check.
        tap.Tapped += async (_, _) =>
        {
            await Navigation.PushAsync(new SimulationPage2(cc));
        };
        card.GestureRecognizers.Add(tap);
        card.Content = content;
        return card;
    }

    // Makes one circuit challenge card, colored by its progress state (locked/best score).
    // These come from ClassroomService and are re-fetched each time the page appears.
    private View MakeCircuitChallengeCard(CircuitChallenge cc)
    {
        // Reads the best score from device preferences, under the key prefix plus the challenge
        // Id. The default -1 marks an unsolved challenge, so any stored score, including 0, counts
        // as complete.
        var best = Preferences.Get("ccbest_" + cc.Id, -1);
        bool complete = best >= 0;
        var card = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            Stroke = Color.FromArgb(complete ? "#5FE3A6" : "#F0BB5C"),
            BackgroundColor = Theme.BoardSurface,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        };
        var content = new VerticalStackLayout { Spacing = 4 };
        content.Children.Add(new Label
        {
            Text = $"🎓 {cc.Title}  {new string('★', cc.Difficulty)}",
            TextColor = Colors.White, FontSize = 14, FontAttributes = FontAttributes.Bold,
        });
        if (!string.IsNullOrEmpty(cc.Desc))
        {
            content.Children.Add(new Label
            {
                Text = cc.Desc,
                TextColor = Theme.SilkscreenDim, FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap,
            });
        }
        // Three states. Locked shows the opening time in local time, solved shows the best score
        // out of 20, and anything else shows a start prompt. The locked branch reads Start!.Value
        // without a check, so it relies on Start having a value whenever IsLocked is true.
        string progress = cc.IsLocked
            ? $"🔒 يفتح {cc.Start!.Value.ToLocalTime():dd/MM HH:mm} — استعد!"
            : (complete ? $"✅ أفضل نتيجة: {best}/20" : "لم يُحل بعد — اضغط للبدء");
        // Picks the text color from the same three states as the message above.
        string progressColor = cc.IsLocked ? "#A9B8D6" : (complete ? "#5FE3A6" : "#F0BB5C");

        // Deadline badge — set from the teacher's Classroom page; shown while a
        // published challenge is open and not yet solved.
        if (!cc.IsLocked && !complete && _classDeadlines.TryGetValue(cc.Id, out var deadline))
        {
            // DeadlineLabel returns display text and a hex color string. That string is parsed
            // with Color.FromArgb below, so it has to be in a format FromArgb accepts.
            var (deadlineText, deadlineColor) = ClassroomService.DeadlineLabel(deadline);
            // Puts the deadline in front of the progress message, and its color replaces the
            // progress color. Example: an open, unsolved challenge with a deadline shows the
            // deadline text, a dot, then the start prompt.
            progress = $"{deadlineText}  ·  {progress}";
            progressColor = deadlineColor;
        }
        content.Children.Add(new Label
        {
            Text = progress,
            TextColor = Color.FromArgb(progressColor), FontSize = 11,
        });
        // Locked cards are dimmed and get the neutral trace stroke, which overrides the progress
        // stroke set when the border was created.
        if (cc.IsLocked)
        {
            card.Opacity = 0.65;
            card.Stroke = Theme.TraceLine;
        }
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // Tapping a locked card only shows when it opens. The practice page is never pushed
            // for a locked challenge.
            if (cc.IsLocked)
            {
                await DisplayAlertAsync("🔒 لسه مفتحش",
                    $"التحدي ده هيفتح {cc.Start!.Value.ToLocalTime():dd/MM/yyyy HH:mm}.\nاستعد وارجع وقتها! 💪", "تمام");
                return;
            }
            await Navigation.PushAsync(new SimulationPage2(cc));
        };
        card.GestureRecognizers.Add(tap);
        card.Content = content;
        return card;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    /// <summary>
    /// Discards every existing card and builds the whole list from scratch. State that is not held
    /// in the page's fields or stores does not survive a call.
    /// </summary>
    private void BuildUI()
    {
        // Clearing first means repeated calls never duplicate sections.
        ChallengesList.Children.Clear();

        // Summary card
        ChallengesList.Children.Add(MakeSummaryCard());

        // Circuit challenges — friendly path (no points / timer / stars), colored by progress.
        if (_classCircuitChallenges.Count > 0)
        {
            // This header appears only when the joined class has published circuit challenges.
            ChallengesList.Children.Add(new Label
            {
                Text = "🎓 تحديات فصلك الخاصة",
                TextColor = Theme.Amber,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 8, 0, 2),
            });
            // Cards keep the order in which the classroom service returned them.
            foreach (var cc in _classCircuitChallenges)
                ChallengesList.Children.Add(MakeCircuitChallengeCard(cc));
        }

        // Teacher-published circuit challenges, each labelled with the class
        // it was published in.
        if (_teacherCircuitChallenges.Count > 0)
        {
            ChallengesList.Children.Add(new Label
            {
                Text = "⚡ تحديات نشرتها لفصولك",
                TextColor = Theme.Teal,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 8, 0, 2),
            });
            // Deconstructs each pair so the card can name the class the challenge belongs to.
            foreach (var (cc, className) in _teacherCircuitChallenges)
                ChallengesList.Children.Add(MakeTeacherCircuitCard(cc, className));
        }

        // Group by category
        var grouped = _challenges.GroupBy(c => c.Category);
        // Counts across all categories and is not reset for each group, so it is the challenge's
        // position in the whole sorted list. Example: if BasicMovement holds three challenges,
        // they get indices 0 to 2, and the first LineFollowing challenge gets 3.
        int index = 0;
        // Categories sort by their enum value. Within a group, challenges keep the order GetAll
        // returned, because GroupBy preserves source order.
        foreach (var group in grouped.OrderBy(g => g.Key))
        {
            // Category header
            ChallengesList.Children.Add(MakeCategoryHeader(group.Key));

            // Challenge cards
            foreach (var challenge in group)
            {
                // The index is passed so MakeChallengeCard can ask the subscription service
                // whether this position is accessible. Reordering the library therefore changes
                // which challenges are locked.
                ChallengesList.Children.Add(MakeChallengeCard(challenge, index));
                index++;
            }
        }

        // Custom challenges from Sandbox
        var customChallenges = _custom.GetAll();
        // When the user has made no challenges, the custom section and its header are left out
        // entirely.
        if (customChallenges.Count > 0)
        {
            ChallengesList.Children.Add(MakeCustomCategoryHeader());
            foreach (var challenge in customChallenges)
            {
                // Custom cards get no index, so the subscription check never applies to them.
                ChallengesList.Children.Add(MakeCustomChallengeCard(challenge));
            }
        }
    }

    // ── Summary card ──
    private View MakeSummaryCard()
    {
        // Total counts only the built-in list, while completed and stars come from the progress
        // store.
        var total    = _challenges.Count;
        var completed = _progress.CompletedCount;
        var stars    = _progress.TotalStars;
        // Each challenge can earn up to three stars, so 12 challenges give a maximum of 36.
        var maxStars = total * 3;

        var card = new Border
        {
            Padding = new Thickness(16, 14),
            StrokeThickness = 1,
            Stroke = Theme.Amber,
            Margin = new Thickness(0, 4, 0, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Background = new LinearGradientBrush
            {
                StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                EndPoint   = new Microsoft.Maui.Graphics.Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Theme.CopperSoft, 0.0f),
                    new GradientStop(Theme.AmberSoft, 1.0f),
                }
            }
        };

        var content = new VerticalStackLayout { Spacing = 6 };

        content.Children.Add(new Label
        {
            Text = "Your Progress / تقدمك",
            TextColor = Theme.Amber,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
        });

        var statsRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };

        statsRow.Add(MakeStatBox($"{completed}/{total}", "Completed"), 0, 0);
        statsRow.Add(MakeStatBox($"⭐ {stars}/{maxStars}", "Stars"), 1, 0);
        // Truncating integer percentage: 7 of 20 completed gives 700 / 20 = 35%. The zero check
        // avoids dividing by zero when the list is empty.
        statsRow.Add(MakeStatBox($"{(total > 0 ? completed * 100 / total : 0)}%", "Progress"), 2, 0);

        content.Children.Add(statsRow);

        // Progress bar
        var barBg = new BoxView
        {
            HeightRequest = 10,
            CornerRadius = 5,
            Color = Theme.AmberSoft,
        };
        // The fraction for the bar, as a float: 7 of 20 gives 0.35.
        float pct = total > 0 ? (float)completed / total : 0;
        // The fill width is a fixed 300 units times the fraction, with a 4-unit minimum so an
        // empty bar still shows a sliver. Example: 0.35 gives 105. The width does not follow the
        // card's actual rendered width.
        var barFill = new BoxView
        {
            HeightRequest = 10,
            CornerRadius = 5,
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = Math.Max(4, 300 * pct),
            Color = Theme.Amber,
        };

        // The track and the fill share one grid cell. The fill, added second, is drawn over the
        // track starting at the left edge.
        var barContainer = new Grid { HeightRequest = 10 };
        barContainer.Children.Add(barBg);
        barContainer.Children.Add(barFill);

        content.Children.Add(barContainer);

        card.Content = content;
        return card;
    }

    /// <summary>
    /// Shows the value above its caption, both centered in their grid column.
    /// </summary>
    private static View MakeStatBox(string value, string label)
    {
        var stack = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 2,
        };
        stack.Children.Add(new Label
        {
            Text = value,
            TextColor = Colors.White,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
        });
        stack.Children.Add(new Label
        {
            Text = label,
            TextColor = Theme.SilkscreenDim,
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center,
        });
        return stack;
    }

    // ── Category header ──
    private static View MakeCategoryHeader(ChallengeCategory category)
    {
        // Throws KeyNotFoundException for a category that has no entry in CategoryInfo.
        var info = CategoryInfo[category];
        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // A small round dot in the category color sits before the title.
        row.Children.Add(new BoxView
        {
            Color = Color.FromArgb(info.Color),
            WidthRequest = 10,
            HeightRequest = 10,
            CornerRadius = 5,
            VerticalOptions = LayoutOptions.Center,
        });
        row.Children.Add(new Label
        {
            Text = $"{info.Emoji}  {info.Name}  —  {info.NameAr}",
            TextColor = Color.FromArgb(info.Color),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        });
        return row;
    }

    // ── Challenge card ──
    private View MakeChallengeCard(Challenge challenge, int index = 0)
    {
        // All three reads use the challenge Id. The result can be null even for a completed
        // challenge, and then the completion row below is skipped.
        var isCompleted = _progress.IsCompleted(challenge.Id);
        var stars = _progress.GetStars(challenge.Id);
        var result = _progress.GetResult(challenge.Id);
        // Only the category color is needed here; the other tuple parts are discarded.
        var (_, _, _, hexColor) = CategoryInfo[challenge.Category];
        // Subscription gating by the challenge's position in the list.
        bool isLocked = !SubscriptionService.Instance.CanAccessChallenge(index);

        // Stroke priority: locked overrides completed, and completed overrides the default.
        var card = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            Stroke = Color.FromArgb(isLocked ? "#8A9CC2" : (isCompleted ? "#5FE3A6" : "#1A3263")),
            Opacity = isLocked ? 0.55 : 1.0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        };
        // Completed cards get a gradient background; all others get a flat surface color.
        if (isCompleted)
        {
            card.Background = new LinearGradientBrush
            {
                StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                EndPoint = new Microsoft.Maui.Graphics.Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Theme.LedSoft, 0.0f),
                    new GradientStop(Theme.BoardDeep, 1.0f),
                }
            };
        }
        else
        {
            card.BackgroundColor = Theme.BoardSurface;
        }

        // Four columns: the icon, the text (which takes the remaining width), an optional edit
        // button, and the play or lock glyph.
        var content = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };

        // Icon / score
        var iconBg = new Border
        {
            WidthRequest = 44,
            HeightRequest = 44,
            BackgroundColor = Color.FromArgb(isCompleted ? "#5FE3A6" : hexColor),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 22 },
            StrokeThickness = 0,
            Content = new Label
            {
                Text = isCompleted ? "✓" : challenge.Difficulty.ToString(),
                TextColor = Colors.White,
                FontSize = isCompleted ? 20 : 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }
        };
        // The icon shows a check mark when the challenge is completed; otherwise it shows the
        // difficulty number on the category color.
        content.Add(iconBg, 0, 0);

        // Text column (main)
        var textCol = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
        };

        // Assigned badge — shown above the title when this challenge is part
        // of the joined class's pick-list, so the student sees it's required
        // and when it's due.
        if (_classAssigned.Contains(challenge.Id))
        {
            // Shown only when the challenge Id is in the class's assigned set. When a deadline
            // exists for the same Id, its text is appended and its color replaces the default
            // badge color.
            var badgeText = "📌 مطلوب من فصلك";
            string badgeColor = "#F0BB5C";
            if (_classDeadlines.TryGetValue(challenge.Id, out var deadline))
            {
                var (deadlineText, deadlineColor) = ClassroomService.DeadlineLabel(deadline);
                badgeText += $"  ·  {deadlineText}";
                badgeColor = deadlineColor;
            }
            textCol.Children.Add(new Label
            {
                Text = badgeText,
                TextColor = Color.FromArgb(badgeColor),
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
            });
        }

        // Title row
        textCol.Children.Add(new Label
        {
            Text = $"{challenge.Title}  —  {challenge.TitleAr}",
            TextColor = Colors.White,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
        });

        // Stars + metadata
        var metaRow = new HorizontalStackLayout { Spacing = 8 };

        // Difficulty stars
        var diffStars = new string('★', challenge.Difficulty) + new string('☆', 3 - challenge.Difficulty);
        // The stars string above assumes Difficulty is between 0 and 3. Above 3 the empty count 3
        // - Difficulty is negative and new string throws. Example: Difficulty 2 gives two filled
        // stars and one empty star.
        metaRow.Children.Add(new Label
        {
            Text = diffStars,
            TextColor = Theme.Amber,
            FontSize = 12,
        });

        // XP reward
        metaRow.Children.Add(new Label
        {
            Text = $"+{challenge.XpReward} XP",
            TextColor = Theme.Led,
            FontSize = 11,
        });

        // Time limit
        metaRow.Children.Add(new Label
        {
            Text = $"⏱ {challenge.TimeLimitSeconds}s",
            TextColor = Theme.SilkscreenDim,
            FontSize = 11,
        });

        // The meta row holds difficulty, XP reward and time limit, in that order.
        textCol.Children.Add(metaRow);

        // Description
        textCol.Children.Add(new Label
        {
            Text = challenge.Description,
            TextColor = Theme.SilkscreenDim,
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        });

        // Completed state: show stars earned + best time
        if (isCompleted && result != null)
        {
            // Built only when the store reports completion and also holds a result.
            var completionRow = new HorizontalStackLayout { Spacing = 10, Margin = new Thickness(0, 2, 0, 0) };

            var earnedStars = "";
            // Builds three slots, filled for each star earned. Example: 2 stars gives two filled
            // slots, then one empty.
            for (int i = 0; i < 3; i++)
                earnedStars += i < stars ? "⭐" : "☆";

            completionRow.Children.Add(new Label
            {
                Text = earnedStars,
                FontSize = 12,
            });

            // Shows the best time with one decimal: 12.345 appears as 12.3s.
            completionRow.Children.Add(new Label
            {
                Text = $"Best: {result.BestTimeSec:F1}s",
                TextColor = Theme.Led,
                FontSize = 11,
            });

            completionRow.Children.Add(new Label
            {
                Text = $"({result.Attempts} attempts)",
                TextColor = Theme.SilkscreenFaint,
                FontSize = 11,
            });

            textCol.Children.Add(completionRow);
        }

        content.Add(textCol, 1, 0);

        // Edit button
        if (!isLocked)
        {
            // Only unlocked challenges get the edit button, so a locked challenge cannot be opened
            // in the sandbox from its card.
            var editBtn = new Button
            {
                Text = "✏️",
                BackgroundColor = Colors.Transparent,
                FontSize = 16,
                WidthRequest = 36,
                HeightRequest = 36,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0),
            };
            var capturedChallenge = challenge;
            editBtn.Clicked += async (_, _) =>
            {
                // Hides the popup before navigating; hiding an overlay that is not visible just
                // fades an already transparent view.
                HideChallengePopup();
                await Navigation.PushAsync(new SandboxPage(capturedChallenge));
            };
            // Locked cards leave column 2 empty, and its Auto width then collapses to nothing.
            content.Add(editBtn, 2, 0);
        }

        // Play arrow / lock
        content.Add(new Label
        {
            Text = isLocked ? "🔒" : "▶",
            TextColor = isLocked
                ? Theme.SilkscreenFaint
                : Color.FromArgb(isCompleted ? "#5FE3A6" : "#4BE6EC"),
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
        }, 3, 0);

        card.Content = content;

        // Each card gets one recognizer. Which handler it receives depends on the lock state
        // decided above.
        var tap = new TapGestureRecognizer();
        if (isLocked)
        {
            // Locked cards show the upgrade prompt instead of the detail popup.
            tap.Tapped += async (_, _) =>
                await SubscriptionService.Instance.ShowUpgradePromptAsync(Navigation, "هذا التحدي متاح في الاشتراك المتقدم");
        }
        else
        {
            // Unlocked cards open the detail popup.
            tap.Tapped += async (_, _) => await OnChallengeTapped(challenge);
        }
        card.GestureRecognizers.Add(tap);

        return card;
    }

    // ── Custom category header & card ──
    private static View MakeCustomCategoryHeader()
    {
        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        row.Children.Add(new BoxView
        {
            Color = Theme.Amber,
            WidthRequest = 10,
            HeightRequest = 10,
            CornerRadius = 5,
            VerticalOptions = LayoutOptions.Center,
        });
        row.Children.Add(new Label
        {
            Text = "🎮  Custom  —  تحدياتك",
            TextColor = Theme.Amber,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        });
        return row;
    }

    // Static arena thumbnail used by both the built-in and the custom
    // challenge popups.
    private class ArenaPreviewDrawable(Arena arena) : Microsoft.Maui.Graphics.IDrawable
    {
        /// <summary>
        /// Fits the whole arena into the view with 12 units of padding on each side, keeping the
        /// aspect ratio, and centers it. Example: a 280 by 200 area leaves 256 by 176. A 400 by 300
        /// arena then gets scale min(0.64, 0.587) = 0.587, is drawn 234.7 wide, and gets ox = 12 +
        /// 10.67 = 22.67 and oy = 12.
        /// </summary>
        public void Draw(Microsoft.Maui.Graphics.ICanvas cv, Microsoft.Maui.Graphics.RectF dirty)
        {
            float pad = 12f;
            float w = dirty.Width - pad * 2;
            float h = dirty.Height - pad * 2;
            float scale = Math.Min(w / arena.Width, h / arena.Height);
            float ox = pad + (w - arena.Width * scale) / 2;
            float oy = pad + (h - arena.Height * scale) / 2;

            // X and Y convert arena coordinates into canvas coordinates. S scales a length without
            // adding an offset.
            float X(float wx) => ox + wx * scale;
            float Y(float wy) => oy + wy * scale;
            float S(float at) => at * scale;

            cv.FillColor = Theme.BoardSurface;
            cv.FillRoundedRectangle(ox, oy, arena.Width * scale, arena.Height * scale, 6);
            cv.StrokeColor = Theme.TraceLine;
            cv.StrokeSize = 1;
            cv.DrawRoundedRectangle(ox, oy, arena.Width * scale, arena.Height * scale, 6);

            cv.StrokeColor = Theme.BoardRaised;
            cv.StrokeSize = 0.3f;
            // Grid lines run every 20 arena units, starting at 20 and stopping before the far
            // edge, so none is drawn over the border.
            float grid = 20;
            for (float x = grid; x < arena.Width; x += grid) cv.DrawLine(X(x), oy, X(x), oy + arena.Height * scale);
            for (float y = grid; y < arena.Height; y += grid) cv.DrawLine(ox, Y(y), ox + arena.Width * scale, Y(y));

            // Drawn before lines and obstacles, so those paint on top of the goal area.
            if (arena.GoalZone is { } goal)
            {
                cv.FillColor = new Microsoft.Maui.Graphics.Color(0.2f, 0.9f, 0.3f, 0.18f);
                cv.FillRoundedRectangle(X(goal.X), Y(goal.Y), S(goal.Width), S(goal.Height), 4);
                cv.StrokeColor = new Microsoft.Maui.Graphics.Color(0.3f, 1f, 0.4f, 0.5f);
                cv.StrokeSize = 1.5f;
                cv.DrawRoundedRectangle(X(goal.X), Y(goal.Y), S(goal.Width), S(goal.Height), 4);
                float gw = S(goal.Width), gh = S(goal.Height);
                float cx = X(goal.X) + gw / 2, cy = Y(goal.Y) + gh / 2;
                // The flag size scales with the smaller side of the goal on screen, with a minimum
                // of 4. Example: a goal drawn 25 by 20 gives max(4, 6) = 6.
                float fs = Math.Max(4, Math.Min(gw, gh) * 0.3f);
                cv.StrokeColor = Theme.Led;
                cv.StrokeSize = 2f;
                // The flag pole sits left of the goal center and spans from fs above it to fs
                // below it.
                cv.DrawLine(cx - fs * 0.4f, cy - fs, cx - fs * 0.4f, cy + fs);
                cv.FillColor = Theme.Led;
                // A triangular pennant runs from the pole top out to the right and back to the
                // pole at the center height.
                var flag = new Microsoft.Maui.Graphics.PathF();
                flag.MoveTo(cx - fs * 0.4f, cy - fs);
                flag.LineTo(cx + fs * 0.6f, cy - fs * 0.5f);
                flag.LineTo(cx - fs * 0.4f, cy);
                flag.Close();
                cv.FillPath(flag);
            }

            cv.StrokeColor = Theme.Silkscreen;
            foreach (var line in arena.Lines)
            {
                // Line width follows the arena thickness but never drops below 1.5, so thin lines
                // stay visible at small scales.
                cv.StrokeSize = Math.Max(1.5f, S(line.Thickness));
                cv.DrawLine(X(line.X1), Y(line.Y1), X(line.X2), Y(line.Y2));
            }

            foreach (var o in arena.Obstacles)
            {
                cv.FillColor = Theme.Copper;
                cv.StrokeColor = Theme.Copper;
                cv.StrokeSize = 1;
                // Circles use Width as their diameter and X, Y as the top-left of their bounding
                // box; Height is ignored.
                if (o.IsCircle)
                {
                    float r = S(o.Width) / 2;
                    float cx = X(o.X) + r, cy = Y(o.Y) + r;
                    cv.FillEllipse(cx - r, cy - r, r * 2, r * 2);
                    cv.DrawEllipse(cx - r, cy - r, r * 2, r * 2);
                }
                else
                {
                    cv.FillRoundedRectangle(X(o.X), Y(o.Y), S(o.Width), S(o.Height), 2);
                    cv.DrawRoundedRectangle(X(o.X), Y(o.Y), S(o.Width), S(o.Height), 2);
                }
            }

            // The start marker's radius is 8 arena units scaled, with a minimum of 5, so it stays
            // visible when the scale shrinks it below that.
            float sx = X(arena.StartX), sy = Y(arena.StartY);
            float pr = Math.Max(5, S(8));
            cv.FillColor = Theme.Teal;
            cv.FillEllipse(sx - pr, sy - pr, pr * 2, pr * 2);
            // The heading line is 1.4 times the radius long and points in the start direction. The
            // canvas y axis points down, so positive angles turn clockwise on screen.
            float hd = arena.StartHeadingRad;
            float ax = sx + pr * 1.4f * MathF.Cos(hd);
            float ay = sy + pr * 1.4f * MathF.Sin(hd);
            cv.StrokeColor = Theme.Teal;
            cv.StrokeSize = 2;
            cv.DrawLine(sx, sy, ax, ay);
            cv.FillColor = Theme.Teal;
            // A small rounded bar and dot are drawn just below the start marker, sized from its
            // radius with a minimum of 4.
            float wl = Math.Max(4, pr * 0.5f);
            cv.FillRoundedRectangle(sx - wl * 1.5f, sy + pr + 2, wl * 3, wl * 1.6f, 2);
            cv.FillColor = Theme.BoardDeep;
            cv.FillEllipse(sx - 1.5f, sy + pr + 2 + wl * 0.4f, 3, 3);
        }
    }

    /// <summary>
    /// Custom cards have no subscription lock and no class badge, and they always show both edit
    /// and delete buttons.
    /// </summary>
    private View MakeCustomChallengeCard(Challenge challenge)
    {
        var isCompleted = _progress.IsCompleted(challenge.Id);
        var stars = _progress.GetStars(challenge.Id);
        var result = _progress.GetResult(challenge.Id);

        var card = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            Stroke = Color.FromArgb(isCompleted ? "#5FE3A6" : "#F0BB5C"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        };
        // The two gradients differ only in their start color: one for completed cards, one for the
        // rest.
        if (isCompleted)
        {
            card.Background = new LinearGradientBrush
            {
                StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                EndPoint = new Microsoft.Maui.Graphics.Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Theme.LedSoft, 0.0f),
                    new GradientStop(Theme.BoardDeep, 1.0f),
                }
            };
        }
        else
        {
            card.Background = new LinearGradientBrush
            {
                StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                EndPoint = new Microsoft.Maui.Graphics.Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(Theme.AmberSoft, 0.0f),
                    new GradientStop(Theme.BoardDeep, 1.0f),
                }
            };
        }

        // Five columns: icon, text, edit, delete and play arrow.
        var content = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };

        // Icon
        var iconBg = new Border
        {
            WidthRequest = 44,
            HeightRequest = 44,
            BackgroundColor = Color.FromArgb(isCompleted ? "#5FE3A6" : "#DE9358"),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 22 },
            StrokeThickness = 0,
            Content = new Label
            {
                Text = isCompleted ? "✓" : "🎮",
                TextColor = Colors.White,
                FontSize = isCompleted ? 20 : 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }
        };
        content.Add(iconBg, 0, 0);

        // Text column
        var textCol = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
        };

        // Custom cards show only the Arabic title field.
        textCol.Children.Add(new Label
        {
            Text = challenge.TitleAr,
            TextColor = Colors.White,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
        });

        // Same Difficulty rule of 0 to 3 as the built-in card.
        var diffStars = new string('★', challenge.Difficulty) + new string('☆', 3 - challenge.Difficulty);
        var metaRow = new HorizontalStackLayout { Spacing = 8 };
        metaRow.Children.Add(new Label
        {
            Text = diffStars,
            TextColor = Theme.Amber,
            FontSize = 12,
        });
        metaRow.Children.Add(new Label
        {
            Text = $"⏱ {challenge.TimeLimitSeconds}s",
            TextColor = Theme.SilkscreenDim,
            FontSize = 11,
        });
        metaRow.Children.Add(new Label
        {
            Text = "🎮 مخصص",
            TextColor = Theme.Amber,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
        });
        textCol.Children.Add(metaRow);

        // The description line is added only when DescAr is not empty.
        if (!string.IsNullOrEmpty(challenge.DescAr))
        {
            textCol.Children.Add(new Label
            {
                Text = challenge.DescAr,
                TextColor = Theme.SilkscreenDim,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            });
        }

        // Same star row as built-in cards, without the attempt count.
        if (isCompleted && result != null)
        {
            var completionRow = new HorizontalStackLayout { Spacing = 10, Margin = new Thickness(0, 2, 0, 0) };
            var earnedStars = "";
            for (int i = 0; i < 3; i++)
                earnedStars += i < stars ? "⭐" : "☆";
            completionRow.Children.Add(new Label { Text = earnedStars, FontSize = 12 });
            completionRow.Children.Add(new Label { Text = $"Best: {result.BestTimeSec:F1}s", TextColor = Theme.Led, FontSize = 11 });
            textCol.Children.Add(completionRow);
        }

        content.Add(textCol, 1, 0);

        // Edit button
        var editBtn = new Button
        {
            Text = "✏️",
            TextColor = Theme.Teal,
            BackgroundColor = Colors.Transparent,
            FontSize = 16,
            WidthRequest = 36,
            HeightRequest = 36,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0),
        };
        var capturedChallenge = challenge;
        editBtn.Clicked += async (_, _) =>
        {
            HideChallengePopup();
            await Navigation.PushAsync(new SandboxPage(capturedChallenge));
        };
        content.Add(editBtn, 2, 0);

        // Delete button
        var deleteBtn = new Button
        {
            Text = "🗑",
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.Copper,
            FontSize = 16,
            WidthRequest = 36,
            HeightRequest = 36,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0),
        };
        var capturedId = challenge.Id;
        var capturedTitle = challenge.TitleAr;
        // Nothing is deleted unless the confirm dialog returns true. After the removal finishes,
        // the list is rebuilt so the card disappears.
        deleteBtn.Clicked += async (_, _) =>
        {
            if (await DisplayAlertAsync("حذف تحدي", $"هل تريد حذف التحدي \"{capturedTitle}\"؟", "نعم احذف", "لا"))
            {
                await _custom.RemoveAsync(capturedId);
                BuildUI();
            }
        };
        content.Add(deleteBtn, 3, 0);

        // Play arrow
        content.Add(new Label
        {
            Text = "▶",
            TextColor = Theme.Amber,
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
        }, 4, 0);

        card.Content = content;

        var tap = new TapGestureRecognizer();
        // Tapping the card body opens the custom popup; the buttons handle their own taps.
        tap.Tapped += async (_, _) => await OnCustomChallengeTapped(challenge);
        card.GestureRecognizers.Add(tap);

        return card;
    }

    /// <summary>
    /// Shows the popup synchronously; the completed task only satisfies the Task return type that
    /// the tap handler awaits.
    /// </summary>
    private async Task OnCustomChallengeTapped(Challenge challenge)
    {
        ShowCustomChallengePopup(challenge);
        await Task.CompletedTask;
    }

    private void ShowCustomChallengePopup(Challenge challenge)
    {
        // Build the popup content first so the overlay never shows a partial sheet.
        PopupContent.Children.Clear();

        // The custom arena drives the track preview; without one there is nothing to show.
        var arena = challenge.CustomArena;
        // By this point the content is already cleared and the overlay was never shown, so tapping
        // a custom challenge without an arena shows nothing.
        if (arena == null)
        {
            return;
        }

        // ── Close X ──
        var closeBtn = new Button
        {
            Text = "✕",
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Colors.Transparent,
            FontSize = 20,
            WidthRequest = 44,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 4, 8, 0),
        };
        // The close button goes through HideChallengePopup like every other exit, so the fade-out
        // is the same for each.
        closeBtn.Clicked += (_, _) => HideChallengePopup();
        PopupContent.Children.Add(closeBtn);

        // ── Title ──
        PopupContent.Children.Add(new Label
        {
            Text = $"🎮  {challenge.TitleAr}",
            TextColor = Theme.Amber,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 4),
        });

        // ── Subtitle ──
        PopupContent.Children.Add(new Label
        {
            Text = "تحدي مخصص",
            TextColor = Theme.Amber,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 8),
        });

        // ── Difficulty + time ──
        var infoRow = new HorizontalStackLayout
        {
            Spacing = 14,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Same Difficulty rule of 0 to 3 as the cards.
        var diffStars = new string('★', challenge.Difficulty) + new string('☆', 3 - challenge.Difficulty);
        infoRow.Children.Add(new Label { Text = diffStars, TextColor = Theme.Amber, FontSize = 14 });
        infoRow.Children.Add(new Label { Text = $"⏱ {challenge.TimeLimitSeconds}s", TextColor = Theme.SilkscreenDim, FontSize = 13 });
        PopupContent.Children.Add(infoRow);

        // ── Static track preview ──
        var preview = new GraphicsView
        {
            HeightRequest = 200,
            WidthRequest = 280,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 12),
        };
        // The preview draws the challenge's own arena, the same arena passed to the simulation
        // page by the start button.
        preview.Drawable = new ArenaPreviewDrawable(arena);
        PopupContent.Children.Add(new Border
        {
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            BackgroundColor = Theme.BoardDeep,
            Padding = new Thickness(4),
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = preview,
        });
        // The negative top margin pulls the caption up under the preview border.
        PopupContent.Children.Add(new Label
        {
            Text = "🗺  خريطة الساحة",
            TextColor = Theme.SilkscreenFaint,
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, -6, 0, 8),
        });

        // ── Description ──
        if (!string.IsNullOrEmpty(challenge.DescAr))
        {
            PopupContent.Children.Add(new Label
            {
                Text = challenge.DescAr,
                TextColor = Theme.Silkscreen,
                FontSize = 14,
                Margin = new Thickness(20, 0, 20, 10),
                HorizontalTextAlignment = TextAlignment.Center,
            });
        }

        // ── Goals — the student's success criteria, shown before the timer starts ──
        if (challenge.Goals.Count > 0)
        {
            PopupContent.Children.Add(MakeSectionHeader("🎯  الأهداف"));
            var goalsCol = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(24, 4, 24, 10) };
            foreach (var goal in challenge.Goals)
            {
                // GoalDisplayInfo turns each goal into an emoji and a text with the goal's value
                // filled in.
                var (emoji, text) = GoalDisplayInfo(goal);
                var goalRow = new HorizontalStackLayout { Spacing = 6 };
                goalRow.Children.Add(new Label { Text = emoji, FontSize = 14, VerticalOptions = LayoutOptions.Center });
                goalRow.Children.Add(new Label { Text = text, TextColor = Theme.Silkscreen, FontSize = 13, VerticalOptions = LayoutOptions.Center });
                goalsCol.Children.Add(goalRow);
            }
            PopupContent.Children.Add(goalsCol);
        }

        // ── Hint ──
        if (!string.IsNullOrEmpty(challenge.HintAr))
        {
            var hintBorder = new Border
            {
                Padding = new Thickness(12, 8),
                StrokeThickness = 1,
                Stroke = Theme.AmberSoft,
                BackgroundColor = Theme.AmberSoft,
                Margin = new Thickness(20, 0, 20, 10),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label { Text = "💡 تلميح", TextColor = Theme.Amber, FontSize = 12, FontAttributes = FontAttributes.Bold },
                        new Label { Text = challenge.HintAr, TextColor = Theme.Copper, FontSize = 12 },
                    }
                }
            };
            PopupContent.Children.Add(hintBorder);
        }

        // ── Start button (amber for custom challenges) ──
        PopupContent.Children.Add(new Label
        {
            Text = "⚡ التحديات المخصصة تروح مباشرة للساحة",
            TextColor = Theme.SilkscreenFaint,
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 8),
        });
        var startBtn = new Button
        {
            Text = "▶  ابدأ التحدي",
            TextColor = Colors.White,
            BackgroundColor = Theme.Amber,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 12,
            HeightRequest = 50,
            Margin = new Thickness(20, 4, 20, 20),
        };
        // Hides the popup, builds the robot from the saved choice, and pushes RobotSimulationPage
        // directly instead of the SimulationPage2 used for built-in challenges. The challenge's
        // own arena is passed as the last argument.
        startBtn.Clicked += async (_, _) =>
        {
            HideChallengePopup();

            // Build robot config based on selection
            RobotConfig config = BuildCustomConfig(challenge.CustomConfigChoice);

            // Straight to the simulation
            await Navigation.PushAsync(new RobotSimulationPage(
                config,
                challenge,
                null, null, null, null, 0, 0,
                challenge.CustomArena));
        };
        PopupContent.Children.Add(startBtn);

        // Cancel any in-flight hide animation and snap the overlay to opacity 0
        // BEFORE making it visible — otherwise a lingering fade-out from a
        // previous close can leave the overlay stuck transparent. Then fade in
        // from a known-good state.
        PopupOverlay.CancelAnimations();
        PopupOverlay.Opacity = 0;
        PopupOverlay.IsVisible = true;
        // The fade is not awaited, so this method returns while the overlay is still fading in.
        PopupOverlay.FadeToAsync(1, 200, Easing.CubicOut);
    }

    /// <summary>
    /// Starts from a default RobotConfig and sets component types only on front slots, and only for
    /// recognized choices. Any other value, including null, returns the default config unchanged.
    /// Each First call throws InvalidOperationException if the config has no slot at that position.
    /// </summary>
    private static RobotConfig BuildCustomConfig(string configChoice)
    {
        var config = new RobotConfig();
        switch (configChoice)
        {
            // Two IR components, one on the front-left slot and one on the front-right slot.
            case "linefollower":
                config.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType = "IR";
                config.Slots.First(s => s.Position == SlotPosition.FrontRight).ComponentType = "IR";
                break;
            case "obstacle":
                config.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
                break;
            // Combines the two cases above: an ultrasonic sensor in the front center plus IR on
            // both front sides.
            case "full":
                config.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "Ultrasonic";
                config.Slots.First(s => s.Position == SlotPosition.FrontLeft).ComponentType = "IR";
                config.Slots.First(s => s.Position == SlotPosition.FrontRight).ComponentType = "IR";
                break;
            case "qtr":
                // Only the front-center slot changes, set to the component type named here.
                config.Slots.First(s => s.Position == SlotPosition.FrontCenter).ComponentType = "QTR8";
                break;
        }
        return config;
    }

    /// <summary>
    /// Updates the header star count, then rebuilds everything, including the summary card.
    /// </summary>
    private void RefreshProgress()
    {
        TotalStarsLbl.Text = _progress.TotalStars.ToString();
        BuildUI();
    }

    private async void OnBackClicked(object? s, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    /// <summary>
    /// On return, OnAppearing fetches classroom data again, so a newly joined class or a new
    /// assignment shows without further action.
    /// </summary>
    private async void OnClassroomClicked(object? s, EventArgs e)
    {
        await Navigation.PushAsync(new ClassroomPage());
    }

    private async Task OnChallengeTapped(Challenge challenge)
    {
        // Show challenge detail popup (fades in)
        ShowChallengePopup(challenge);
        await Task.CompletedTask;
    }

    // ── Challenge detail popup ──
    private void ShowChallengePopup(Challenge challenge)
    {
        // Build content first, then show — so a tap never flashes a partial sheet
        PopupContent.Children.Clear();

        // Looked up by the challenge's ArenaId and passed straight to the preview.
        var arena = ChallengeLibrary.GetArena(challenge.ArenaId);
        // The category emoji prefixes the title, and the category color tints the Arabic title and
        // the start button.
        var (catEmoji, _, _, catHex) = CategoryInfo[challenge.Category];

        // ── Close X ──
        var closeBtn = new Button
        {
            Text = "✕",
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Colors.Transparent,
            FontSize = 20,
            WidthRequest = 44,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 4, 8, 0),
        };
        closeBtn.Clicked += (_, _) => HideChallengePopup();
        PopupContent.Children.Add(closeBtn);

        // ── Title ──
        PopupContent.Children.Add(new Label
        {
            Text = $"{catEmoji}  {challenge.Title}",
            TextColor = Colors.White,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 0),
        });

        PopupContent.Children.Add(new Label
        {
            Text = challenge.TitleAr,
            TextColor = Color.FromArgb(catHex),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 2, 20, 8),
        });

        // ── Difficulty + time ──
        var infoRow = new HorizontalStackLayout
        {
            Spacing = 14,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 10),
        };
        var diffStars = new string('★', challenge.Difficulty) + new string('☆', 3 - challenge.Difficulty);
        infoRow.Children.Add(new Label { Text = diffStars, TextColor = Theme.Amber, FontSize = 14 });
        infoRow.Children.Add(new Label { Text = $"⏱ {challenge.TimeLimitSeconds}s", TextColor = Theme.SilkscreenDim, FontSize = 13 });
        infoRow.Children.Add(new Label { Text = $"+{challenge.XpReward} XP", TextColor = Theme.Led, FontSize = 13, FontAttributes = FontAttributes.Bold });
        PopupContent.Children.Add(infoRow);

        // ── Arena preview ──
        var preview = new GraphicsView
        {
            HeightRequest = 200,
            WidthRequest = 280,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 20, 12),
        };
        preview.Drawable = new ArenaPreviewDrawable(arena);
        PopupContent.Children.Add(new Border
        {
            StrokeThickness = 1,
            Stroke = Theme.TraceLine,
            BackgroundColor = Theme.BoardDeep,
            Padding = new Thickness(4),
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = preview,
        });
        PopupContent.Children.Add(new Label
        {
            Text = "🗺  خريطة الساحة",
            TextColor = Theme.SilkscreenFaint,
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, -6, 0, 8),
        });

        // ── Challenge description ──
        PopupContent.Children.Add(new Label
        {
            Text = challenge.DescAr,
            TextColor = Theme.Silkscreen,
            FontSize = 14,
            Margin = new Thickness(20, 0, 20, 4),
            HorizontalTextAlignment = TextAlignment.Center,
        });

        // The English description appears below the Arabic one, in a fainter color.
        PopupContent.Children.Add(new Label
        {
            Text = challenge.Description,
            TextColor = Theme.SilkscreenFaint,
            FontSize = 12,
            Margin = new Thickness(20, 0, 20, 12),
            HorizontalTextAlignment = TextAlignment.Center,
        });

        // ── Required circuit components ──
        if (challenge.RequiredCircuitComponents.Count > 0)
        {
            // Shown only when the challenge lists required components. Each entry becomes a chip
            // with a display name and a count.
            PopupContent.Children.Add(MakeSectionHeader("⚡  المكونات المطلوبة للدائرة"));
            // A wrapping flex layout, so chips flow onto new rows when they do not fit across.
            var chipsWrap = new FlexLayout
            {
                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Center,
                Margin = new Thickness(16, 4, 16, 10),
            };
            // Each entry deconstructs into a component type string and a count. Example: type
            // ArduinoComponent with count 1 shows as Arduino x1.
            foreach (var (compType, count) in challenge.RequiredCircuitComponents)
            {
                var (compEmoji, compName) = CompDisplayInfo(compType);
                var chip = new Border
                {
                    Padding = new Thickness(10, 6),
                    StrokeThickness = 1,
                    Stroke = Theme.BoardRaised,
                    BackgroundColor = Theme.BoardSurface,
                    Margin = new Thickness(3),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                };
                var chipContent = new HorizontalStackLayout { Spacing = 5 };
                chipContent.Children.Add(new Label { Text = compEmoji, FontSize = 16, VerticalOptions = LayoutOptions.Center });
                chipContent.Children.Add(new Label { Text = $"{compName} x{count}", TextColor = Theme.Silkscreen, FontSize = 12, VerticalOptions = LayoutOptions.Center });
                chip.Content = chipContent;
                chipsWrap.Children.Add(chip);
            }
            PopupContent.Children.Add(chipsWrap);
        }

        // ── Goals ──
        if (challenge.Goals.Count > 0)
        {
            PopupContent.Children.Add(MakeSectionHeader("🎯  الأهداف"));
            var goalsCol = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(24, 4, 24, 10) };
            foreach (var goal in challenge.Goals)
            {
                var (emoji, text) = GoalDisplayInfo(goal);
                var goalRow = new HorizontalStackLayout { Spacing = 6 };
                goalRow.Children.Add(new Label { Text = emoji, FontSize = 14, VerticalOptions = LayoutOptions.Center });
                goalRow.Children.Add(new Label { Text = text, TextColor = Theme.Silkscreen, FontSize = 13, VerticalOptions = LayoutOptions.Center });
                goalsCol.Children.Add(goalRow);
            }
            PopupContent.Children.Add(goalsCol);
        }

        // ── Hint ──
        if (!string.IsNullOrEmpty(challenge.HintAr))
        {
            var hintBorder = new Border
            {
                Padding = new Thickness(12, 8),
                StrokeThickness = 1,
                Stroke = Theme.AmberSoft,
                BackgroundColor = Theme.AmberSoft,
                Margin = new Thickness(20, 0, 20, 10),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label { Text = "💡 تلميح", TextColor = Theme.Amber, FontSize = 12, FontAttributes = FontAttributes.Bold },
                        new Label { Text = challenge.HintAr, TextColor = Theme.Copper, FontSize = 12 },
                    }
                }
            };
            PopupContent.Children.Add(hintBorder);
        }

        // ── Stage pipeline: circuit → build → run ──
        var modeRow = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 4, 0, 10),
        };
        // Three fixed stage chips joined by arrows. They are the same for every built-in
        // challenge.
        modeRow.Children.Add(MakeStageChip("①", "الدائرة", "#4BE6EC"));
        modeRow.Children.Add(new Label { Text = "▶", TextColor = Theme.TraceLine, FontSize = 10, VerticalOptions = LayoutOptions.Center });
        modeRow.Children.Add(MakeStageChip("②", "البناء", "#F0BB5C"));
        modeRow.Children.Add(new Label { Text = "▶", TextColor = Theme.TraceLine, FontSize = 10, VerticalOptions = LayoutOptions.Center });
        modeRow.Children.Add(MakeStageChip("③", "التنفيذ", "#5FE3A6"));
        PopupContent.Children.Add(modeRow);

        // ── Start button — one tap opens the simulation page ──
        var startBtn = new Button
        {
            Text = "▶  ابدأ التحدي",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb(catHex),
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 12,
            HeightRequest = 50,
            Margin = new Thickness(20, 4, 20, 20),
        };
        // Hides the popup, then pushes the simulation page for this built-in challenge.
        startBtn.Clicked += async (_, _) =>
        {
            HideChallengePopup();
            await Navigation.PushAsync(new SimulationPage2(challenge));
        };
        PopupContent.Children.Add(startBtn);

        // Snap to a known-good 0 BEFORE showing so the 200ms fade-in always
        // animates FROM 0, never picking up mid-animation from a prior cancel.
        PopupOverlay.CancelAnimations();
        PopupOverlay.Opacity = 0;
        PopupOverlay.IsVisible = true;
        PopupOverlay.FadeToAsync(1, 200, Easing.CubicOut);
    }

    private void OnPopupBackdropTapped(object? s, TappedEventArgs e)
    {
        // Close popup if tapped on backdrop (outside the card)
        var pos = e.GetPosition(PopupOverlay);
        // GetPosition can return null; the tap is then ignored and the popup stays open.
        if (pos != null)
        {
            // The card's Bounds are relative to its parent, so this test matches the overlay
            // position only while that parent shares the overlay's origin. Taps inside the card
            // leave the popup open.
            var cardBounds = PopupCard.Bounds;
            if (!cardBounds.Contains(pos.Value))
                HideChallengePopup();
        }
    }

    /// <summary>
    /// Cancels any running overlay animation, fades out over 150 ms, then hides the overlay. It is
    /// async void, so callers cannot wait for it; the navigation in the start and edit handlers
    /// begins while the fade may still be running.
    /// </summary>
    private async void HideChallengePopup()
    {
        // Fade out + close
        PopupOverlay.CancelAnimations();
        await PopupOverlay.FadeToAsync(0, 150, Easing.CubicIn);
        PopupOverlay.IsVisible = false;
    }

    // ── Popup helpers ──
    private static View MakeSectionHeader(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = Theme.SilkscreenDim,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(20, 4, 20, 0),
        };
    }

    private static View MakeStageChip(string num, string label, string color)
    {
        var row = new HorizontalStackLayout { Spacing = 3 };
        row.Children.Add(new Label
        {
            Text = num,
            TextColor = Color.FromArgb(color),
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
        });
        row.Children.Add(new Label
        {
            Text = label,
            TextColor = Color.FromArgb(color),
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center,
        });
        return row;
    }

    private static (string Emoji, string Name) CompDisplayInfo(string compType)
    {
        // Maps known component class names to an emoji and a short name. Any other type shows a
        // neutral square and the raw type string.
        return compType switch
        {
            "ArduinoComponent" => ("🟢", "Arduino"),
            "L298DriverComponent" => ("🟦", "L298N"),
            "DcMotorComponent" => ("⚙️", "DC Motor"),
            "InfraredComponent" => ("🔴", "IR Sensor"),
            "UltrasonicComponent" => ("🔵", "Ultrasonic"),
            "Battery9VComponent" => ("🔋", "Battery 9V"),
            _ => ("⬜", compType),
        };
    }

    private static (string Emoji, string Text) GoalDisplayInfo(GoalCondition goal)
    {
        // Each goal type maps to an emoji and a text, and goal.Value is inserted as is:
        // DriveDistance with Value 100 puts 100 into its text. Unlisted goal types fall back to a
        // bullet and the enum name.
        return goal.Type switch
        {
            GoalType.ReachGoalZone => ("🟩", "وصّل للمنطقة الخضراء"),
            GoalType.DriveDistance => ("📏", $"امشي مسافة {goal.Value} سم"),
            GoalType.FollowLine => ("➰", $"اتبع الخط بنسبة {goal.Value}%"),
            GoalType.AvoidObstacles => ("🛡️", "تفادي كل العوائق"),
            GoalType.CompleteInTime => ("⏱️", "خلّص في الوقت المحدد"),
            _ => ("•", goal.Type.ToString()),
        };
    }
}
