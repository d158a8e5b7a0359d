/*
 * Shows the signed-in user's profile and lets them rename themselves, change their avatar, move
 * their account to or from another device, and sign out. Every time the page appears, it rereads
 * the user from AuthService. It then waits for the progress and achievement services to finish
 * loading before filling in the stat row and rebuilding the achievement cards from
 * AchievementService.All. A rename is saved locally first, then pushed to the classroom and the
 * active tournament, and the user sees a summary of where it was applied. Signing out puts a
 * LoginPage at the root of the navigation stack and pops back to it.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

// Profile page — avatar, username, join date, connection status, stat row
// (completed/stars/achievements), achievement cards, account transfer and sign-out.
public partial class ProfilePage : ContentPage
{
    /// <summary>
    /// True while the photo picker is open; it is set on entry to OnChangeAvatarTapped and cleared
    /// in its finally block.
    /// </summary>
    bool _isPickingPhoto;
    public ProfilePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, not just the first, so a rename, new photo or new progress made
    /// elsewhere shows up when the user returns here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        LoadUserInfo();
        await LoadDataAsync();
    }

    void LoadUserInfo()
    {
        var auth = AuthService.Instance;
        var user = auth.CurrentUser;

        // With no current user, the username label shows a fallback text and the join-date label
        // is left empty.
        UsernameLbl.Text = user != null ? "@" + user.Username : "@مجهول";
        MemberSinceLbl.Text = user is not null ? $"عضو منذ {user.CreatedAt.ToLocalTime():yyyy/MM/dd}" : "";

        if (auth.IsInternetAvailable)
        {
            OnlineStatusLbl.Text = "🟢 متصل";
            OnlineStatusLbl.TextColor = CylaRex.Helpers.Theme.Led;
        }
        else
        {
            // A day count of zero shows the offline text without a number in brackets.
            var days = auth.OfflineDays();
            OnlineStatusLbl.Text = days > 0 ? $"🔴 غير متصل ({days} يوم)" : "🔴 غير متصل";
            OnlineStatusLbl.TextColor = CylaRex.Helpers.Theme.Copper;
        }

        LoadProfilePicture();
    }

    void LoadProfilePicture()
    {
        var path = AuthService.Instance.GetProfilePicturePath();
        // If the saved picture file has been deleted or the path was never set, the bundled
        // avatar.png is shown instead.
        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            AvatarImg.Source = ImageSource.FromFile(path);
        else
            AvatarImg.Source = ImageSource.FromFile("avatar.png");
    }

    async void OnEditNameTapped(object? sender, TappedEventArgs e)
    {
        var auth = AuthService.Instance;
        var current = auth.CurrentUsername ?? "";

        string? entered;
        try
        {
            // The prompt starts with the current name and caps input at 20 characters; if the
            // prompt throws, the rename is dropped quietly.
            entered = await DisplayPromptAsync(
                "تغيير الاسم",
                "اكتب اسمك الجديد — هيتغيّر في التطبيق وفصلك والبطولة:",
                accept: "حفظ", cancel: "إلغاء",
                maxLength: 20, initialValue: current);
        }
        catch { return; }

        // Cancel returns null and blank input is ignored; the trimmed value is compared with the
        // current name, so a name only padded with spaces changes nothing.
        if (string.IsNullOrWhiteSpace(entered)) return;
        entered = entered.Trim();
        if (entered == current) return;

        // The local rename must succeed before anything is synced; if it fails, the classroom and
        // tournament are left untouched.
        var (ok, err) = auth.RenameCurrentUser(entered);
        if (!ok)
        {
            await DisplayAlertAsync("تعذّر التغيير", err, "حسناً");
            return;
        }

        // Propagate to the classroom and to the open tournament.
        var classResult = await ClassroomService.Instance.UpdateStudentNameAsync(entered);

        // Updating the tournament is best effort: if there is no active tournament or the call
        // throws, the flag stays false and the summary leaves that line out.
        bool tournamentUpdated = false;
        try
        {
            var tourney = await TournamentService.Instance.GetActiveTournamentAsync();
            if (tourney != null)
                tournamentUpdated = await TournamentService.Instance.UpdatePlayerNameAsync(tourney.Id, entered);
        }
        catch { }

        // Rereads the user so the header label shows the new name.
        LoadUserInfo();

        // Tell the user exactly where the new name was applied.
        var summary = new System.Collections.Generic.List<string> { "اتغيّر اسمك في التطبيق ✅" };
        // Updated and Failed each add a line to the summary; NotInClass adds nothing.
        switch (classResult)
        {
            case ClassroomService.NameSyncResult.Updated:
                summary.Add("وفي فصلك ✅");
                break;
            case ClassroomService.NameSyncResult.Failed:
                summary.Add("لكن تعذّر تحديثه في فصلك — تأكد من الإنترنت وأعد المحاولة ⚠️");
                break;
            // NotInClass: nothing to say.
        }
        if (tournamentUpdated)
            summary.Add("وفي البطولة ✅");

        await DisplayAlertAsync("تغيير الاسم", string.Join("\n", summary), "تمام");
    }

    // Tap the avatar to pick a new photo (copied into app storage, replaces the
    // stored picture). Throttled so rapid taps can't open the picker twice.
    async void OnChangeAvatarTapped(object? sender, TappedEventArgs e)
    {
        // A second tap while the picker is open returns here without opening another picker.
        if (_isPickingPhoto) return;
        _isPickingPhoto = true;
        try
        {
            var result = await MediaPicker.PickPhotoAsync(new MediaPickerOptions { Title = "اختر صورة شخصية" });
            // Returning on cancel still runs the finally block, which clears the guard.
            if (result == null) return;

            var username = AuthService.Instance.CurrentUsername;
            if (username is null) return;
            // The file name uses the lowercased username, so choosing another photo overwrites the
            // same file, for example profile_sara.jpg for both "Sara" and "sara".
            var destPath = System.IO.Path.Combine(FileSystem.AppDataDirectory, $"profile_{username.ToLowerInvariant()}.jpg");

            // File.Create truncates any existing file; both streams are disposed before the path
            // is saved, so the image is fully written first.
            using (var srcStream = await result.OpenReadAsync())
            using (var destStream = System.IO.File.Create(destPath))
                await srcStream.CopyToAsync(destStream);

            AuthService.Instance.SaveProfilePicturePath(destPath);
            AvatarImg.Source = ImageSource.FromFile(destPath);
        }
        catch
        {
            // Any failure, whether opening the picker or copying the file, ends up in this single
            // generic alert.
            await DisplayAlertAsync("خطأ", "تعذّر تغيير الصورة الشخصية", "حسناً");
        }
        finally
        {
            _isPickingPhoto = false;
        }
    }

    /// <summary>
    /// Both services are awaited before their counts are read, so the labels do not show values
    /// from before loading finished.
    /// </summary>
    async System.Threading.Tasks.Task LoadDataAsync()
    {
        var progress = ChallengeProgressService.Instance;
        var achievements = AchievementService.Instance;

        await progress.EnsureLoadedAsync();
        await achievements.EnsureLoadedAsync();

        StatsCompletedLbl.Text = progress.CompletedCount.ToString();
        StatsStarsLbl.Text = progress.TotalStars.ToString();
        StatsBadgesLbl.Text = achievements.UnlockedCount.ToString();

        BuildAchievementCards();
    }

    void BuildAchievementCards()
    {
        // Cleared first because this runs on every appearance; without it, each visit would append
        // another full set of cards.
        AchievementsStack.Children.Clear();

        var service = AchievementService.Instance;
        foreach (var def in AchievementService.All)
        {
            var unlocked = service.IsUnlocked(def.Id);
            AchievementsStack.Children.Add(CreateBadgeCard(def, unlocked));
        }
    }

    /// <summary>
    /// Builds one card: a 56×56 icon frame in a 68-wide column, then the title and description. A
    /// locked achievement gets a third auto-width column holding a faded lock.
    /// </summary>
    static View CreateBadgeCard(AchievementDef def, bool unlocked)
    {
        // A locked badge ignores its own colour and uses the fixed grey for its outline.
        var color = Color.FromArgb(unlocked ? def.ColorHex : "#8A9CC2");

        var icon = new Label
        {
            Text = def.Icon,
            FontSize = 32,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Opacity = unlocked ? 1 : 0.3
        };

        // Only an unlocked icon frame is tinted, with its colour at 15% alpha and a 2-wide stroke;
        // a locked one uses the board surface and a 1-wide stroke.
        var iconFrame = new Border
        {
            WidthRequest = 56,
            HeightRequest = 56,
            BackgroundColor = unlocked
                ? Color.FromArgb(def.ColorHex).WithAlpha(0.15f)
                : Theme.BoardSurface,
            Content = icon,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Stroke = color,
            StrokeThickness = unlocked ? 2 : 1,
            Padding = 0
        };

        // The glow shadow is added only to unlocked badges.
        if (unlocked)
        {
            iconFrame.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(color),
                Opacity = 0.5f,
                Offset = new Point(0, 0),
                Radius = 10
            };
        }

        var titleLabel = new Label
        {
            Text = def.TitleAr,
            TextColor = unlocked ? Colors.White : Theme.SilkscreenFaint,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold
        };
        var descLabel = new Label
        {
            Text = def.DescAr,
            TextColor = unlocked ? Theme.SilkscreenDim : Theme.SilkscreenFaint,
            FontSize = 11,
            LineBreakMode = LineBreakMode.WordWrap
        };

        var textStack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { titleLabel, descLabel }
        };

        if (!unlocked)
        {
            var lockLabel = new Label
            {
                Text = "🔒",
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                Opacity = 0.4
            };
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(new GridLength(68)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Children = { iconFrame, textStack, lockLabel }
            };
            // The children are added in the initializer before their columns are set; without
            // these calls all three would stay in column 0 and overlap.
            Grid.SetColumn(iconFrame, 0);
            Grid.SetColumn(textStack, 1);
            Grid.SetColumn(lockLabel, 2);

            return WrapInCard(grid, unlocked, def.ColorHex);
        }
        else
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(new GridLength(68)),
                    new ColumnDefinition(GridLength.Star)
                },
                Children = { iconFrame, textStack }
            };
            Grid.SetColumn(iconFrame, 0);
            Grid.SetColumn(textStack, 1);

            return WrapInCard(grid, unlocked, def.ColorHex);
        }
    }

    /// <summary>
    /// Wraps a badge in a rounded card with a 1.5 stroke. An unlocked card gets its colour at 50%
    /// alpha for the stroke and a diagonal gradient from 8% of that colour to the board surface.
    /// </summary>
    static Border WrapInCard(View content, bool unlocked, string colorHex)
    {
        var card = new Border
        {
            Padding = new Thickness(12),
            StrokeThickness = 1.5
        };

        card.Stroke = unlocked
            ? new SolidColorBrush(Color.FromArgb(colorHex).WithAlpha(0.5f))
            : new SolidColorBrush(Theme.TraceLine);

        card.StrokeShape = new RoundRectangle { CornerRadius = 16 };
        card.Content = content;

        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        if (unlocked)
        {
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(colorHex).WithAlpha(0.08f), 0f));
            brush.GradientStops.Add(new GradientStop(Theme.BoardSurface, 1f));
        }
        else
        {
            // Both stops share one colour, so a locked card is a flat fill even though it uses the
            // gradient brush.
            brush.GradientStops.Add(new GradientStop(Theme.BoardDeep, 0f));
            brush.GradientStops.Add(new GradientStop(Theme.BoardDeep, 1f));
        }
        card.Background = brush;

        return card;
    }

    async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    async void OnTransferClicked(object? sender, EventArgs e)
    {
        // Any exception thrown while navigating is swallowed, so a failed push leaves the user on
        // this page.
        try { await Navigation.PushAsync(new AccountTransferPage(AccountTransferPage.Mode.Send)); } catch { }
    }

    async void OnReceiveClicked(object? sender, EventArgs e)
    {
        try { await Navigation.PushAsync(new AccountTransferPage(AccountTransferPage.Mode.Receive)); } catch { }
    }

    async void OnLogoutClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlertAsync(
            "تسجيل الخروج",
            "هل أنت متأكد أنك تريد تسجيل الخروج؟",
            "نعم، خروج",
            "إلغاء");

        if (!confirm)
            return;

        // Two 80 ms scales make a short press pulse before signing out.
        await LogoutBtn.ScaleToAsync(0.95, 80);
        await LogoutBtn.ScaleToAsync(1.0, 80);

        // The session is cleared before the login page is built and shown.
        AuthService.Instance.Logout();

        var loginPage = new LoginPage(null);
        // Inserting the login page before the root and then popping to root leaves it as the only
        // page, so Back cannot return to the profile. For example, [Home, Profile] becomes [Login,
        // Home, Profile] and then [Login].
        if (AppWindow.RootPage is NavigationPage nav)
        {
            // The login page lives inside the same navigation stack; re-style
            // the current bar for the login page's dark theme.
            nav.BarBackgroundColor = Theme.BoardDeep;
            nav.BarTextColor = Colors.White;
            nav.Navigation.InsertPageBefore(loginPage, nav.Navigation.NavigationStack[0]);
            await nav.Navigation.PopToRootAsync(animated: false);
        }
        else
        {
            // Without a NavigationPage root, the login page is pushed on top of this page's stack
            // instead.
            await Navigation.PushAsync(loginPage);
        }
    }
}
