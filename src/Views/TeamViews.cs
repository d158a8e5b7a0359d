/*
 * Builds two team views: a floating bottom bar and a crest. The bar picks its accent colour and
 * icon from the session role, shows a status line, and gives a send button only to a member who
 * can edit. When sent, the bar reports the push result and any wiring-check errors. The crest
 * stacks a drawn shield under a letters label. The Emblem setter decides whether the drawable
 * paints a picture and how Layout_ sizes and places the letters.
 */
using CylaRex.Services;

namespace CylaRex.Views;

// ── وعي الفريق بشغله + زر الإرسال السحابي ─────────────────────────
// تصميم القرار:
//   • TeamBuildBar — أيقونة بلون الدور (نحاس/تركواز/أخضر) + اسم الدور
//     + الحالة + زر لا يظهر إلا لصاحب الشغل. كل مظهره من التوكنات.
// ───────────────────────────────────────────────────────────────────

/// <summary>الشريط السفلي الطافي بهوية الفريق والتسليم.</summary>
public sealed class TeamBuildBar : Border
{
    readonly TeamBuildSession _session;
    /// <summary>
    /// Supplies the payload at send time; a null result cancels the send before any state changes.
    /// </summary>
    readonly Func<object> _capture;
    readonly Label _status;
    readonly Button _send;
    /// <summary>
    /// Set for the duration of one push so that a second click or call returns false instead of
    /// sending again.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Kept in UTC and left at MinValue until the first push that succeeds.
    /// </summary>
    public DateTime LastSent { get; private set; } = DateTime.MinValue;

    public TeamBuildBar(TeamBuildSession session, Func<object> capture)
    {
        _session = session;
        _capture = capture;

        // Any role other than the first two falls through to the third icon and the Led colour;
        // the same colour is used for the stroke, icon and button.
        var (icon, color) = session.Role == "builder" ? ("\uF0AD", Token("Copper"))
            : session.Role == "wiring" ? ("\uF1E6", Token("Teal"))
            : ("\uF121", Token("Led"));

        StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle();
        Stroke = color;
        StrokeThickness = 1.5;
        BackgroundColor = Token("BoardSurface");
        Padding = new Thickness(10, 6);
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.End;
        Margin = new Thickness(0, 0, 0, 10);
        FlowDirection = FlowDirection.RightToLeft;
        ZIndex = 50;

        var row = new HorizontalStackLayout { Spacing = 10 };
        row.Children.Add(new Label
        {
            Text = icon, FontFamily = "FA", FontSize = 15,
            TextColor = color, VerticalOptions = LayoutOptions.Center
        });

        // An editor sees only the role title; others also see the owner, where an empty name or a
        // dash counts as nobody assigned yet.
        row.Children.Add(new Label
        {
            Text = "فريقي · " + TeamService.RoleTitle(session.Role) +
                   (session.CanEdit ? ""
                       : session.OwnerName is "" or "—" ? " · لسه ما اتوزّعش"
                       : " · شغل " + session.OwnerName),
            FontFamily = "TajawalBold", FontSize = 13,
            TextColor = Token("Silkscreen"), VerticalOptions = LayoutOptions.Center
        });

        _status = new Label
        {
            Text = session.CanEdit ? "لسه ما اتبعتش"
                : session.OwnerName is "" or "—" ? "عرض فقط — الكابتن يدّي الدور لحد الأول"
                : "عرض فقط — التعديل لصاحب الدور",
            FontFamily = "Tajawal", FontSize = 12,
            TextColor = Token("SilkscreenDim"), VerticalOptions = LayoutOptions.Center
        };
        row.Children.Add(_status);

        // The button exists only for editors, so _send stays null for viewers, which is why
        // SendAsync null-checks it.
        if (session.CanEdit)
        {
            _send = new Button
            {
                Text = "ابعت للفريق", FontFamily = "TajawalBold", FontSize = 13,
                CornerRadius = 3, BackgroundColor = color,
                TextColor = Token("BoardDeep"), Padding = new Thickness(12, 4),
                HeightRequest = 34
            };
            // A click passes showResult: true, so wiring errors can raise an alert; other callers
            // of SendAsync can pass false to update only the status line.
            _send.Clicked += async (_, _) => await SendAsync(showResult: true);
            row.Children.Add(_send);
        }

        Content = row;
    }

    /// <summary>يرسل النسخة الحية. يرجع true عند نجاح الإرسال فعلاً.</summary>
    public async Task<bool> SendAsync(bool showResult)
    {
        // Viewers and overlapping calls get false without capturing a payload.
        if (!_session.CanEdit || _busy) return false;
        var payload = _capture();
        if (payload == null) return false;

        // The button is disabled before the await so it cannot start a parallel push; the finally
        // block re-enables it.
        _busy = true;
        if (_send != null) _send.IsEnabled = false;
        _status.Text = "جارِ الإرسال…";
        try
        {
            // A null return is treated as success; any other value is shown as the failure text in
            // copper.
            var fail = await TeamBuildService.Instance.PushAsync(_session.Team, _session.Role, payload);
            if (fail == null)
            {
                // The stored time is UTC, but the label shows local 12-hour time without a
                // designator, so 14:05 appears as 2:05.
                LastSent = DateTime.UtcNow;
                _status.Text = "اتبعت " + DateTime.Now.ToString("h:mm");
                _status.TextColor = Token("Led");

                // لو الفحص لقى أخطاء في التوصيل تظهر في الحالة.
                if (payload is TeamBuildService.WiringPart wp && wp.Report is { } wr)
                {
                    // Only Error-level findings count; lower levels never change the status or
                    // raise the alert.
                    int serious = wr.Findings.Count(x => x.Level == TeamFinding.Error);
                    if (serious > 0)
                    {
                        // One and two errors get their own wording. From three to ten the plural
                        // noun is used, and above ten the singular, so 5 gives the plural and 11
                        // the singular.
                        _status.Text += " · " + (serious == 1 ? "مشكلة واحدة في الفحص"
                            : serious == 2 ? "مشكلتين في الفحص"
                            : $"{TeamWiringInspector.Ar(serious)} {(serious <= 10 ? "مشاكل" : "مشكلة")} في الفحص");
                        _status.TextColor = Token("Amber");
                        // The alert lists only the error findings, one bullet per line, on the
                        // bar's window page or else the app's first window page.
                        if (showResult)
                            await (Window?.Page ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page)!
                                .DisplayAlertAsync("الفحص الفني للتوصيلات",
                                    string.Join("\n", wr.Findings.Where(x => x.Level == TeamFinding.Error)
                                        .Select(x => "• " + x.Text)),
                                    "هصلّحها");
                    }
                }
                // A push with findings still returns true, because the send itself went through;
                // the findings only tint the status amber.
                return true;
            }
            _status.Text = fail;
            _status.TextColor = Token("Copper");
            return false;
        }
        finally
        {
            // Runs even if the push throws, so the bar is never left busy or disabled; the
            // exception itself still reaches the caller.
            _busy = false;
            if (_send != null) _send.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads a colour from the app resources; a missing key or a non-colour value gives white.
    /// </summary>
    static Microsoft.Maui.Graphics.Color Token(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Microsoft.Maui.Graphics.Color c
            ? c : Microsoft.Maui.Graphics.Colors.White;
}

/// <summary>درع الفريق: خلفية مدرّعة داكنة مع شارة قابلة للاختيار.</summary>
public sealed class TeamCrestView : ContentView
{
    /// <summary>عدد الشارات (حروف + 7 رسوم).</summary>
    public const int EmblemCount = 8;
    /// <summary>
    /// Indexed by the Emblem value, so position 0 is the letters-only crest and 1–7 match the
    /// drawable's switch cases.
    /// </summary>
    public static readonly string[] EmblemNames =
        { "حروف", "روبوت", "ترس", "برق", "صاروخ", "نجمة", "شريحة", "تاج" };

    readonly GraphicsView _gv;
    readonly Label _letters;
    readonly CrestDrawable _draw;
    int _emblem;

    public TeamCrestView()
    {
        _draw = new CrestDrawable();
        ClassId = "themed";
        // Fixed left-to-right so the shield and the letters keep their places in a right-to-left
        // UI.
        FlowDirection = FlowDirection.LeftToRight;  // ثابت: لا ينعكس مع واجهة التطبيق

        // Both layers ignore input, so taps reach whatever sits under the crest.
        _gv = new GraphicsView { Drawable = _draw, BackgroundColor = Colors.Transparent, InputTransparent = true };
        _letters = new Label
        {
            FontFamily = "TajawalBold", HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            InputTransparent = true, LineBreakMode = Microsoft.Maui.LineBreakMode.NoWrap
        };
        // The grid puts the letters label on top of the drawn shield in the same cell.
        var grid = new Grid();
        grid.Children.Add(_gv);
        grid.Children.Add(_letters);
        Content = grid;

        // Letter size depends on the view size, so every resize recomputes it.
        SizeChanged += (_, _) => Layout_();
    }

    public int Emblem
    {
        get => _emblem;
        // Out-of-range values are clamped, so 9 becomes 7 and -1 becomes 0; then the letters are
        // re-laid out and the shield redrawn.
        set { _emblem = Math.Clamp(value, 0, EmblemCount - 1); _draw.Emblem = _emblem; Layout_(); _gv.Invalidate(); }
    }

    public string Initials
    {
        get => _letters.Text ?? "";
        set => _letters.Text = value;
    }

    void Layout_()
    {
        // الأحرف في المركز وحدها، وتحت الشارة إن وُجدت
        double s = Width > 0 ? Math.Min(Width / 92.0, Height / 106.0) : 1;
        // Read again on each layout, so a changed CrestInk resource is picked up on the next
        // resize or emblem change.
        _letters.TextColor = Token("CrestInk");
        if (_emblem == 0)
        {
            _letters.FontSize = 28 * s;
            _letters.VerticalOptions = LayoutOptions.Center;
            _letters.Margin = new Thickness(0, 0, 0, 6 * s);
        }
        else
        {
            _letters.FontSize = 14 * s;
            _letters.VerticalOptions = LayoutOptions.End;
            _letters.Margin = new Thickness(0, 0, 0, 17 * s);
        }
    }

    /// <summary>
    /// Shared with the drawable; a missing or non-colour resource shows as orange.
    /// </summary>
    internal static Microsoft.Maui.Graphics.Color Token(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Microsoft.Maui.Graphics.Color c
            ? c : Microsoft.Maui.Graphics.Colors.Orange;

    /// <summary>رسم الدرع والشارات.</summary>
    sealed class CrestDrawable : Microsoft.Maui.Graphics.IDrawable
    {
        /// <summary>
        /// Written by the Emblem setter; only values from 1 to 7 draw a picture.
        /// </summary>
        public int Emblem;
        /// <summary>
        /// All path coordinates below are in this design box before scaling.
        /// </summary>
        public const float W = 92f, H = 106f;

        public void Draw(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.RectF r)
        {
            // Uses one scale for both axes and centres the box. A 200×106 rect gives s = 1 and
            // shifts it right by 54.
            float s = Math.Min(r.Width / W, r.Height / H);
            c.SaveState();
            c.Translate((r.Width - W * s) / 2f, (r.Height - H * s) / 2f);
            c.Scale(s, s);

            // الدرع
            var shield = new Microsoft.Maui.Graphics.PathF();
            shield.MoveTo(46, 3); shield.LineTo(89, 17); shield.LineTo(89, 53);
            shield.CurveTo(89, 80, 69, 98, 46, 105);
            shield.CurveTo(23, 98, 3, 80, 3, 53);
            shield.LineTo(3, 17); shield.Close();
            c.FillColor = Token("ScoreBody");
            c.FillPath(shield);
            c.StrokeColor = Token("Amber");
            c.StrokeSize = 3.5f;
            c.StrokeLineJoin = Microsoft.Maui.Graphics.LineJoin.Round;
            c.DrawPath(shield);

            // العين
            var eye = new Microsoft.Maui.Graphics.PathF();
            eye.MoveTo(46, 15); eye.LineTo(78, 25); eye.LineTo(78, 53);
            eye.CurveTo(78, 73, 64, 88, 46, 94);
            eye.CurveTo(28, 88, 14, 73, 14, 53);
            eye.LineTo(14, 25); eye.Close();
            var eyeFill = Token("AmberBody");
            c.FillColor = eyeFill;
            c.FillPath(eye);

            if (Emblem > 0)
            {
                // Fill and stroke are set to the ink before the switch; each helper changes the
                // fill to the eye colour only for its holes.
                var warm = Token("CrestInk");
                c.FillColor = warm;
                c.StrokeColor = warm;
                switch (Emblem)
                {
                    case 1: Robot(c, eyeFill); break;
                    case 2: Gear(c, eyeFill); break;
                    case 3: Bolt(c); break;
                    case 4: Rocket(c, eyeFill); break;
                    case 5: Star(c); break;
                    case 6: Chip(c, eyeFill); break;
                    case 7: Crown(c, eyeFill); break;
                }
                // The faint divider at y = 67 sits between the emblem and the letters, which
                // Layout_ moves to the bottom when an emblem is shown.
                c.StrokeColor = warm.WithAlpha(0.55f);
                c.StrokeSize = 1.4f;
                c.DrawLine(30, 67, 62, 67);   // خط سكرين بسيط كفاصل
            }
            c.RestoreState();
        }

        static void Robot(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.Color face)
        {
            // The stroke size and round cap apply only to the antenna line; the rest of the robot
            // is filled shapes.
            c.StrokeSize = 2.4f;
            c.StrokeLineCap = Microsoft.Maui.Graphics.LineCap.Round;
            c.DrawLine(46, 26, 46, 33);
            c.FillCircle(46, 25, 3);                      // الهوائي
            c.FillRoundedRectangle(30, 33, 32, 25, 6);    // الرأس
            c.FillRectangle(26, 41, 4, 9);                // أذن يسار
            c.FillRectangle(62, 41, 4, 9);                // أذن يمين
            c.FillColor = face;
            c.FillCircle(39, 43, 3.6f);                   // عين يسار
            c.FillCircle(53, 43, 3.6f);                   // عين يمين
            c.FillRoundedRectangle(38, 51, 16, 3, 1.5f);  // فمّ
        }

        static void Gear(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.Color face)
        {
            // Eight teeth 45° apart; each one translates to the gear centre before rotating, and
            // SaveState/RestoreState keep the rotations from piling up.
            for (int i = 0; i < 8; i++)
            {
                c.SaveState();
                c.Translate(46, 45);
                c.Rotate(i * 45);
                // The tooth spans radius 9 to 18 from the centre, so it overlaps the 12.5 body
                // circle and looks joined to it.
                c.FillRoundedRectangle(-4, -18, 8, 9, 1.5f); // سنّة الترس
                c.RestoreState();
            }
            c.FillCircle(46, 45, 12.5f);
            c.FillColor = face;
            c.FillCircle(46, 45, 5.5f);                   // فتحة المحور
        }

        static void Bolt(Microsoft.Maui.Graphics.ICanvas c)
        {
            var p = new Microsoft.Maui.Graphics.PathF();   // برق
            p.MoveTo(51, 25); p.LineTo(33, 48); p.LineTo(44, 48);
            p.LineTo(39, 64); p.LineTo(59, 40); p.LineTo(48, 40);
            p.LineTo(54, 25); p.Close();
            c.FillPath(p);
        }

        static void Rocket(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.Color face)
        {
            var body = new Microsoft.Maui.Graphics.PathF();
            body.MoveTo(46, 24);
            body.CurveTo(55, 31, 57, 43, 54, 56);
            body.LineTo(38, 56);
            body.CurveTo(35, 43, 37, 31, 46, 24);
            body.Close();
            c.FillPath(body);
            var fin = new Microsoft.Maui.Graphics.PathF();   // ذنبة يسار
            fin.MoveTo(38, 46); fin.LineTo(31, 58); fin.LineTo(38, 56); fin.Close();
            c.FillPath(fin);
            var fin2 = new Microsoft.Maui.Graphics.PathF();  // ذنبة يمين
            fin2.MoveTo(54, 46); fin2.LineTo(61, 58); fin2.LineTo(54, 56); fin2.Close();
            c.FillPath(fin2);
            var flame = new Microsoft.Maui.Graphics.PathF(); // لسان لهب
            flame.MoveTo(41, 58); flame.LineTo(46, 65); flame.LineTo(51, 58); flame.Close();
            c.FillPath(flame);
            c.FillColor = face;
            c.FillCircle(46, 39, 4.2f);                   // نافذة
        }

        static void Star(Microsoft.Maui.Graphics.ICanvas c)
        {
            var p = new Microsoft.Maui.Graphics.PathF();
            // Ten vertices 36° apart alternate between outer radius 19 and inner radius 7.8,
            // starting straight up; i = 0 gives (46, 27).
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5;
                float rr = i % 2 == 0 ? 19f : 7.8f;
                float x = 46 + (float)(rr * Math.Cos(a));
                float y = 46 + (float)(rr * Math.Sin(a));
                if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
            }
            p.Close();
            c.FillPath(p);
        }

        static void Chip(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.Color face)
        {
            for (int i = 0; i < 4; i++)
            {
                // Four pins per side at 34, 41.5, 49 and 56.5; the side pins shift up by 1 so they
                // sit centred on the same spacing.
                float o = 34 + i * 7.5f;
                c.FillRectangle(o, 26, 3, 6);            // سنون فوق
                c.FillRectangle(o, 58, 3, 6);            // سنون تحت
                c.FillRectangle(26, o - 1, 6, 3);        // سنون يسار
                c.FillRectangle(60, o - 1, 6, 3);        // سنون يمين
            }
            c.FillRoundedRectangle(31, 31, 30, 28, 3);   // الجسم
            c.FillColor = face;
            c.FillRoundedRectangle(37, 37, 18, 16, 2);   // نافذة السيليكون
            // The fill goes back to the ink after the window, so the corner dot stands out against
            // the eye colour.
            c.FillColor = Token("CrestInk");
            c.FillCircle(40.5f, 40.5f, 1.6f);            // علامة في الزاوية
        }

        static void Crown(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.Color face)
        {
            var p = new Microsoft.Maui.Graphics.PathF();
            p.MoveTo(28, 56); p.LineTo(27, 33); p.LineTo(37, 43);
            p.LineTo(46, 27); p.LineTo(55, 43); p.LineTo(65, 33);
            p.LineTo(64, 56); p.Close();
            c.FillPath(p);
            // The three dots sit just above the crown's outer and middle peaks.
            c.FillCircle(27, 31, 3);
            c.FillCircle(46, 25, 3);
            c.FillCircle(65, 31, 3);
            c.FillColor = face;
            c.FillRectangle(30, 50, 32, 2.2f);           // شريط في أسفل التاج
        }
    }
}
