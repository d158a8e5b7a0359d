/*
 * Builds the tournament leaderboard rows and the printable certificate card for a tournament page,
 * using page fields that other parts of the class fill (_board, _tournament, _myPoints, _myRank,
 * _entrants). RenderBoard rebuilds BoardList from scratch on every call, and its own search box
 * and show-all button call it again after changing _boardFilter or _boardShowAll.
 * RenderCertificate fills the certificate labels either for the current player (who is null) or as
 * a preview of another board entry. It derives the rank theme, a points badge, a deterministic
 * certificate number and a locally generated QR text from that data. The avatar picker and the
 * share handler both re-render the player's own certificate so the card reflects their change
 * before anything else happens.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class TournamentPage : ContentPage
{
    /// <summary>
    /// Clears and refills BoardList with teams, an optional rank card, an optional search box, the
    /// score rows and a trailing button or message; it is re-entered from its own controls, so
    /// every call must rebuild everything.
    /// </summary>
    void RenderBoard()
    {
        BoardList.Children.Clear();
        // 🌟 فريقي في المسابقة أولاً قبل قائمة المتسابقين
        RenderTeams();
        // A teacher always sees the board; other users see nothing when the tournament turns the
        // leaderboard off, though the teams above are still drawn.
        bool hidden = _tournament is {ShowLeaderboard: false} && !ClassroomService.Instance.IsTeacher;
        BoardHiddenLbl.IsVisible = hidden;
        if (hidden)
        {
            BoardEmptyLbl.IsVisible = false;
            return;
        }
        // The empty-state label is only meaningful when the board is visible, so it is set after
        // the hidden early return.
        BoardEmptyLbl.IsVisible = _board.Count == 0;

        // ميداليات الترتيب (المخالفون بعلامة ⛔)
        var medal = new string[_board.Count];
        // ranks[i] holds the display rank for _board[i]; violators are skipped, so they neither
        // get a medal nor count toward contenders or myRank.
        var ranks = DisplayRanks();
        int contenders = 0, myIndex = -1, myRank = 0;
        for (int i = 0; i < _board.Count; i++)
        {
            if (_board[i].IsViolator) { medal[i] = "⛔"; continue; }
            contenders++;
            // Ranks 1–3 become medals and any other rank is shown as its number with a dot, e.g. 7
            // becomes "7.".
            medal[i] = ranks[i] switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", var r => $"{r}." };
            if (_board[i].IsMe) { myIndex = i; myRank = ranks[i]; }
        }

        // بطاقة الترتيب (قيادة النتائج) — أنا + زر مشاركة للتحدي
        if (myRank > 0)
        {
            // myRank stays 0 when the player is absent or a violator, so this card only appears
            // for a ranked, non-violating player; contenders excludes violators.
            BoardList.Children.Add(new Label
            {
                Text = $"📍 ترتيبك: {myRank} من {contenders}",
                TextColor = Theme.Led, FontSize = 13, FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(2, 0)
            });
            // The share button is offered only while the tournament phase is Running.
            if (_tournament?.Phase == TournamentService.TournamentPhase.Running)
            {
                var share = new Button {
                    Text = "📤 شارك مركزك مع أصحابك — تحدّاهم!",
                    FontSize = 12.5, HeightRequest = 38, CornerRadius = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Theme.Amber, BackgroundColor = Theme.AmberSoft
                };
                share.Clicked += OnShareRankClicked;
                BoardList.Children.Add(share);
            }
        }

        // بحث بالاسم للمعلم — فقط حين يكون العدد كبيراً
        if (ClassroomService.Instance.IsTeacher && _board.Count > 8)
        {
            // The Entry is created once and reused, so the typed text and its handler survive the
            // Children.Clear at the top of each re-render.
            _boardSearch ??= CreateBoardSearch();
            BoardList.Children.Add(_boardSearch);
        }
        // تصفية بالاسم
        var filter = _boardFilter.Trim();
        List<int> order;
        // A non-empty filter matches names case-insensitively as substrings, treating a null name
        // as empty, and ignores the 20-row cap.
        if (filter.Length > 0)
            order = [.. Enumerable.Range(0, _board.Count).Where(i =>
                (_board[i].Name ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))];
        else if (!_boardShowAll && _board.Count > 20)
        {
            // With more than 20 rows and no filter, only the first 20 are shown, plus the player's
            // own row if it lies further down; myIndex is -1 for an unranked player, so nothing is
            // appended then.
            order = [.. Enumerable.Range(0, 20)]; // top-20 طوعي
            if (myIndex >= 20) order.Add(myIndex);
        }
        else
            order = [.. Enumerable.Range(0, _board.Count)];
        // gap marks the truncated view; it drives both the ellipsis before the player's appended
        // row and the show-rest button at the end.
        bool gap = filter.Length == 0 && !_boardShowAll && _board.Count > 20;

        foreach (int i in order)
        {
            var s = _board[i];
            bool viol = s.IsViolator;
            string m = medal[i];
            // Example: 35 rows with the player at index 27 gives order 0–19 then 27, an ellipsis
            // above row 27, and a button reading 15 remaining.
            if (gap && i == myIndex && i >= 20)
                BoardList.Children.Add(new Label
                {
                    Text = "⋯", TextColor = Theme.SilkscreenDim, FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center
                });
            // Columns are a fixed 38-unit medal cell, a stretching middle for name and details,
            // and an auto-sized points cell.
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(38)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Padding = new Thickness(12, 10)
            };

            // Violator styling takes precedence over the player's own highlight; both get a
            // thicker stroke than ordinary rows.
            var row = new Border
            {
                StrokeThickness = (s.IsMe || viol) ? 1.5 : 1,
                Stroke = viol ? Theme.Copper : s.IsMe ? Theme.Led : Theme.TraceLine,
                BackgroundColor = viol ? Theme.CopperSoft : s.IsMe ? Theme.LedSoft : Theme.BoardSurface,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Content = grid
            };

            grid.Add(new Label { Text = m, TextColor = viol ? Theme.Copper : Theme.Amber, FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, 0);
            var mid = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
            // When the name is blank the placeholder is used alone, so the "you" suffix is only
            // appended to a real name.
            mid.Add(new Label { Text = string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name + (s.IsMe ? "  (أنت)" : ""), TextColor = viol ? Theme.Copper : Colors.White, FontSize = 14, FontAttributes = s.IsMe ? FontAttributes.Bold : FontAttributes.None, TextDecorations = viol ? TextDecorations.Strikethrough : TextDecorations.None, LineBreakMode = LineBreakMode.TailTruncation });
            // Entries with a positive SharedRank show neither completion time nor solve time, and
            // their award text is shown without the star prefix.
            bool shared = s.SharedRank > 0;
            // 🕐 تاريخ إكمال اللعبة
            if (!shared && s.CompletedAt is { } ca)
                mid.Add(new Label { Text = "🕐 " + ca.ToLocalTime().ToString("dd/MM/yyyy - HH:mm:ss"), TextColor = Theme.SilkscreenDim, FontSize = 10, LineBreakMode = LineBreakMode.TailTruncation });
            // زمن الحل تحت الاسم — يُكشف فقط لو أرسله الطالب
            if (!shared && s.TimeSec >= 1)
                mid.Add(new Label
                {
                    Text = (s.TimeApprox ? "⏱️ زمن تقريبي: " : "⏱️ زمن الحل: ") + FormatDuration(TimeSpan.FromSeconds(s.TimeSec)),
                    TextColor = Theme.Teal, FontSize = 10, LineBreakMode = LineBreakMode.TailTruncation
                });
            // SplitAwardBonus yields a team token and bonus text; when a token exists they are
            // shown side by side, the token left-to-right in a mono font, otherwise the whole
            // award is one label.
            if (!string.IsNullOrWhiteSpace(s.Award))
            {
                var (teamToken, bonusText) = SplitAwardBonus(s.Award);
                if (teamToken != null)
                {
                    var badgeRow = new HorizontalStackLayout { Spacing = 5 };
                    badgeRow.Add(new Label { Text = teamToken, TextColor = Theme.Led, FontSize = 11,
                        FontAttributes = FontAttributes.Bold, FontFamily = "Mono", FlowDirection = FlowDirection.LeftToRight,
                        VerticalOptions = LayoutOptions.Center });
                    badgeRow.Add(new Label { Text = bonusText, TextColor = Theme.Amber, FontSize = 10.5,
                        FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center });
                    mid.Add(badgeRow);
                }
                else
                    mid.Add(new Label { Text = shared ? s.Award : "🌟 " + s.Award, TextColor = Theme.Amber, FontSize = 10.5, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation });
            }
            if (viol)
                mid.Add(new Label { Text = "⛔ مخالف: " + s.Violation, TextColor = Theme.Copper, FontSize = 10.5, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation });
            grid.Add(mid, 1);
            grid.Add(new Label
            {
                Text = $"{s.Points} نقطة",
                TextColor = viol ? Theme.SilkscreenDim : Theme.Led, FontSize = 13, FontAttributes = FontAttributes.Bold,
                TextDecorations = viol ? TextDecorations.Strikethrough : TextDecorations.None,
                VerticalOptions = LayoutOptions.Center
            }, 2);
            // Only teachers can tap a row; the lambda captures the row's own score object and
            // passes it to OnBoardRowTapped.
            if (ClassroomService.Instance.IsTeacher)
            {
                var picked = s;
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) => OnBoardRowTapped(picked);
                row.GestureRecognizers.Add(tap);
            }
            BoardList.Children.Add(row);
        }

        if (gap)
        {
            var more = new Button
            {
                Text = $"عرض باقي الترتيب ({_board.Count - 20}) ⬇",
                BackgroundColor = Theme.BoardRaised, TextColor = Colors.White,
                CornerRadius = 10, FontSize = 13, Padding = new Thickness(10, 8)
            };
            // Switching to the full list re-renders the whole board; nothing resets _boardShowAll
            // back in this code.
            more.Clicked += (_, _) => { _boardShowAll = true; RenderBoard(); };
            BoardList.Children.Add(more);
        }
        else if (filter.Length > 0 && order.Count == 0)
            BoardList.Children.Add(new Label { Text = "لا نتائج بهذا الاسم 🔎", TextColor = Theme.SilkscreenDim, FontSize = 12 });
    }

    /// <summary>مربع بحث بالاسم يظهر للمعلم فوق لوحة الترتيب.</summary>
    Entry CreateBoardSearch()
    {
        // Search box shown to teachers above the board once it has more than 8 entries.
        var e = new Entry
        {
            Placeholder = "🔎 ابحث باسم الطالب…",
            PlaceholderColor = Theme.SilkscreenDim, TextColor = Colors.White,
            BackgroundColor = Theme.BoardSurface, FontSize = 13
        };
        // Each keystroke stores the text (null as empty) and rebuilds the whole board with the new
        // filter.
        e.TextChanged += (_, ev) => { _boardFilter = ev.NewTextValue ?? ""; RenderBoard(); };
        return e;
    }

    /// <summary>
    /// who null means the current player's certificate; a non-null who renders a preview of that
    /// entry, and manual switches the body and QR text to a class-appreciation wording without
    /// challenge title or points.
    /// </summary>
    void RenderCertificate(TournamentService.TournamentScore who = null, bool manual = false)
    {
        if (_tournament == null) { CertSection.IsVisible = false; return; }
        bool mine = who == null;
        // A negative _myPoints hides the player's own certificate and its hidden-notice together.
        if (mine && _myPoints < 0) { CertSection.IsVisible = false; CertHiddenLbl.IsVisible = false; return; }
        // Same visibility rule as the board: a non-teacher's own certificate follows the
        // leaderboard setting, while previews of another entry are not blocked here.
        bool hidden = _tournament is {ShowLeaderboard: false} && !ClassroomService.Instance.IsTeacher;
        if (mine && hidden)
        {
            CertSection.IsVisible = false; // الشهادة الشخصية تظهر مع الترتيب فقط
            CertHiddenLbl.IsVisible = true;
            return;
        }
        CertHiddenLbl.IsVisible = false;
        string name = mine ? TournamentService.Instance.PlayerName : who.Name;
        int points = mine ? _myPoints : who.Points;
        // Other entries get their rank from DisplayRankOf by device id.
        int rank = mine ? (hidden ? 0 : _myRank) : DisplayRankOf(who.DeviceId);
        int contenders = _board.Count(b => !b.IsViolator);
        // The "of N" figure uses whichever is larger, the entrant count or the non-violating board
        // count.
        int total = Math.Max(_entrants, contenders);
        string awardLine = mine
            ? _board.FirstOrDefault(s => s.IsMe)?.Award ?? ""
            : who.Award;
        string deviceId = mine ? FirebaseService.GetOrCreateDeviceId() : who.DeviceId;
        CertSection.IsVisible = true;
        CertPreviewLbl.IsVisible = !mine; // علامة أن المعروضة ليست شهادتك
        CertPreviewLbl.Text = mine ? "" : "👀 معاينة شهادة: " + name;
        ApplyCertRankTheme(rank);

        CertNameLbl.Text = string.IsNullOrWhiteSpace(name) ? "—" : name;
        // An award starting with the handshake marker is a shared-rank marker rather than a prize:
        // it is cleared here and only adds the "shared" note to the rank line.
        bool shared = awardLine.StartsWith("🤝");
        if (shared)
            awardLine = "";
        bool hasAward = !string.IsNullOrWhiteSpace(awardLine);
        string leagueLine = "ضمن دوري ArdSim للدوائر والروبوتات — " + ArabicMonth(DateTime.Now);
        CertBodyLbl.Text = manual
            ? $"تقديراً لتميّزه وحلّه تحدّيات الدوائر في فصله\n{leagueLine}"
            : hasAward
                ? $"أتمّ بنجاح تحدّي «{_tournament.Challenge.Title}»\n{leagueLine}"
                : $"أتمّ بنجاح تحدّي «{_tournament.Challenge.Title}»\n{leagueLine}\nمحقّقاً {points} نقطة";
        string medal = rank switch { 1 => "🥇", 2 => "🥈", 3 => "🥉", _ => "🏅" };
        // With an award, the rank line stays only for places 1–3; without one it always shows,
        // reading as a participant line when rank is 0 or less.
        CertRankLbl.IsVisible = !hasAward || (rank is >= 1 and <= 3);
        CertRankLbl.Text = rank <= 0
            ? "🏅 مشارك في البطولة"
            : $"{medal} المركز {rank}{(shared ? " (مشترك)" : "")} من {total} مشارك";

        CertMotivLbl.Text = rank switch
        {
            1 => "🥇 بطل البطولة بلا منازع — استمر، فالمستقبل يصنعه أمثالك!",
            2 or 3 => "🌟 عقلٌ لامع وأداءٌ رائع — أنت في القمة، واصل التألّق!",
            _ => "🚀 كل تحدٍّ تحلّه يقرّبك خطوة من أن تصبح مهندس الغد!"
        };

        CertAwardLbl.IsVisible = hasAward;
        // Only the bonus part returned by SplitAwardBonus is printed after the award prefix.
        CertAwardLbl.Text = hasAward ? "🌟 جائزة : " + SplitAwardBonus(awardLine).Item2 : "";

        CertDateLbl.Text = DateTime.Now.ToString("dd / MM / yyyy");
        // صورة الطالب في الشهادة
        bool showPhoto = mine && Preferences.Get(ShowPhotoPrefKey, true);
        ShowPhotoRow.IsVisible = mine;
        if (mine) ShowPhotoSwitch.IsToggled = Preferences.Get(ShowPhotoPrefKey, true);
        var existing = AuthService.Instance.GetProfilePicturePath();
        // A custom picture counts only for the own certificate and only if its file still exists;
        // otherwise GetAvatarImage gets hasCustom false.
        bool hasCustom = mine && !string.IsNullOrEmpty(existing) && File.Exists(existing);
        _avatarDrawable.Image = GetAvatarImage(existing, hasCustom);
        CertAvatarView.IsVisible = showPhoto;
        // Invalidate makes the avatar view redraw with the image just assigned to its drawable.
        CertAvatarView.Invalidate();
        // The hint shows when the photo slot is visible but has no custom picture.
        CertAvatarHint.IsVisible = showPhoto && !hasCustom;

        // الوسام حسب النقاط: ذهبي 18+، فضّي 14+، وإلا برونزي
        CertBadgeLbl.IsVisible = !hasAward;
        // Badge by points, shown only without an award: e.g. 15 points fails the 18 test and
        // passes 14, giving silver; 13 gives bronze.
        if (points >= 18) { CertBadgeLbl.Text = "🥇 وسام ذهبي — Gold"; CertBadgeLbl.TextColor = Theme.Amber; }
        else if (points >= 14) { CertBadgeLbl.Text = "🥈 وسام فضّي — Silver"; CertBadgeLbl.TextColor = Theme.SilkscreenFaint; }
        else { CertBadgeLbl.Text = "🥉 وسام برونزي — Bronze"; CertBadgeLbl.TextColor = Theme.Copper; }

        // For a preview the entry's device id is used, so its number matches what that player sees
        // on their own certificate.
        string certId = MakeCertId(_tournament.Id, deviceId);
        CertIdLbl.Text = "رقم الشهادة: " + certId;
        // رمز QR للتحقّق من الشهادة (محلياً)؛ يُخفى لو فشل التوليد
        string verify = $"دوري ArdSim — شهادة معتمدة\nرقم: {certId}\nالطالب: {name}\n"
            + (manual ? "النوع: شهادة تقدير (فصل)\n" : $"التحدي: {_tournament.Challenge.Title}\nالنقاط: {points}\n")
            + (rank > 0 ? $"المركز: {rank}/{total}\n" : "")
            + (string.IsNullOrWhiteSpace(awardLine) ? "" : "جائزة المدرب: " + awardLine + "\n")
            + $"التاريخ: {DateTime.Now:dd/MM/yyyy}";
        // Generating or encoding the QR is wrapped so any failure just hides the image instead of
        // breaking the certificate.
        try
        {
            var qrData = new QRCoder.QRCodeGenerator().CreateQrCode(verify, QRCoder.QRCodeGenerator.ECCLevel.M);
            // The PNG is rendered at 8 pixels per module from ECC level M data.
            var png = new QRCoder.PngByteQRCode(qrData).GetGraphic(8, true);
            // The factory builds a fresh MemoryStream over the same bytes each time the image
            // source asks for a stream.
            CertQrImg.Source = ImageSource.FromStream(() => new MemoryStream(png));
            CertQrImg.IsVisible = true;
        }
        catch { CertQrImg.IsVisible = false; }
    }

    /// <summary>
    /// Gives ranks 1–3 their own gradient bottom colour and border; any other rank, including 0,
    /// gets a single-colour card with the default border.
    /// </summary>
    void ApplyCertRankTheme(int rank)
    {
        string topColor, bottomColor, borderColor;
        switch (rank)
        {
            case 1: (topColor, bottomColor, borderColor) = ("#EAF0FA", "#F0BB5C", "#F0BB5C"); break;
            case 2: (topColor, bottomColor, borderColor) = ("#EAF0FA", "#A9B8D6", "#8A9CC2"); break;
            case 3: (topColor, bottomColor, borderColor) = ("#EAF0FA", "#DE9358", "#DE9358"); break;
            default: (topColor, bottomColor, borderColor) = ("#EAF0FA", "#EAF0FA", "#F0BB5C"); break;
        }

        // The start and end points run top to bottom, so the gradient is vertical.
        CertCard.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(topColor), 0f),
            new GradientStop(Color.FromArgb(bottomColor), 1f)
        }, new Point(0, 0), new Point(0, 1));
        CertCard.Stroke = Color.FromArgb(borderColor);
    }

    /// <summary>
    /// ArMonths is indexed from zero, so Month 1–12 maps to entries 0–11, followed by the year.
    /// </summary>
    static string ArabicMonth(DateTime d) => $"{ArMonths[d.Month - 1]} {d.Year}";

    /// <summary>
    /// Hashes the device id and tournament id with 32-bit FNV-1a, so the same pair always gives the
    /// same six digits; a null deviceId falls back to this device's id.
    /// </summary>
    static string MakeCertId(string tournamentId, string? deviceId = null)
    {
        string raw = (deviceId ?? FirebaseService.GetOrCreateDeviceId()) + "|" + tournamentId;
        uint h = 2166136261; // FNV-1a
        // Each UTF-16 char is XORed in before the multiply, and the uint product wraps on
        // overflow.
        foreach (char c in raw) { h = (h ^ c) * 16777619; }
        // The hash is reduced modulo 1,000,000 and zero-padded, e.g. a remainder of 123 prints as
        // 000123 after the current year.
        return $"ARD-{DateTime.Now:yyyy}-{h % 1000000:D6}";
    }

    async void OnCertAvatarTapped(object sender, TappedEventArgs e)
    {
        // The flag blocks overlapping pickers from repeated taps and is cleared in finally on
        // every exit path.
        if (_isPickingCertPhoto) return;
        _isPickingCertPhoto = true;
        try
        {
            string? existing = AuthService.Instance.GetProfilePicturePath();
            if (!string.IsNullOrEmpty(existing) && File.Exists(existing))
            {
                var act = await DisplayActionSheetAsync("صورتك في الشهادة", "إلغاء", null,
                    "📷 غيّر الصورة", "🗑 احذف الصورة (رجوع للأفاتار الافتراضي)");
                if (act == "🗑 احذف الصورة (رجوع للأفاتار الافتراضي)")
                {
                    // The path is cleared before the file is deleted, and a delete failure is
                    // ignored so the reset still completes.
                    AuthService.Instance.SaveProfilePicturePath("");
                    try { File.Delete(existing); } catch { }
                    _avatarImgPath = null;
                    RenderCertificate(null, false);
                    return;
                }
                // Cancelling or dismissing the sheet leaves the existing picture untouched.
                if (act != "📷 غيّر الصورة") return;
            }
            var photo = await MediaPicker.PickPhotoAsync(new MediaPickerOptions { Title = "اختر صورتك للشهادة" });
            if (photo == null) return;
            var name = AuthService.Instance.CurrentUsername ?? "player";
            // One file per lowercased username; File.Create overwrites a previous picture at that
            // path.
            var destPath = Path.Combine(FileSystem.AppDataDirectory, $"profile_{name.ToLowerInvariant()}.jpg");
            using (var src = await photo.OpenReadAsync())
            using (var dst = File.Create(destPath))
                await src.CopyToAsync(dst);
            AuthService.Instance.SaveProfilePicturePath(destPath);
            _avatarImgPath = null;
            // Re-rendering with no arguments shows the player's own certificate, dropping any
            // preview.
            RenderCertificate(null, false);
        }
        catch
        {
            // Any failure while picking, copying or saving ends in this one alert.
            await DisplayAlertAsync("خطأ", "تعذّر إضافة الصورة، حاول تاني", "حسناً");
        }
        finally { _isPickingCertPhoto = false; }
    }

    async void OnShareCertClicked(object sender, EventArgs e)
    {
        if (!await EnsurePlayerNameAsync()) return;
        // Rendering the own certificate first ensures the capture shows the player's card, not a
        // preview left on screen.
        RenderCertificate(); // شهادتي (وإغلاق أي معاينة)
        await CaptureAndShareCertAsync();
    }
}
