/*
 * Builds the lessons screen each time it appears, choosing one of two layouts from the
 * subscription check. If lessons are locked, the list holds a single card with a promo-code button
 * and a plans button. Otherwise the list holds a progress card, two study banners for advanced
 * subscribers, and one tappable card per lesson. Both layouts clear and refill the same LessonList
 * container, so either can replace the other on any call. Banner taps may check the user's class
 * level before opening a study link, and lesson taps open the lesson in its own window.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views
{
    public partial class LessonsPage : ContentPage
    {
        public LessonsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The access check runs on every appearance rather than once in the constructor, so a
            // subscription or promo change made elsewhere shows up the next time the page is
            // shown.
            if (!SubscriptionService.Instance.CanAccessLessons())
            {
                ShowLockedOverlay();
                return;
            }
            BuildUI();
        }

        private void ShowLockedOverlay()
        {
            // Clearing first lets this method run again after a failed promo attempt without
            // stacking a second locked card under the first.
            LessonList.Children.Clear();

            var card = new Border
            {
                Padding = new Thickness(24, 32),
                StrokeThickness = 1.5,
                Stroke = Theme.TraceLine,
                Margin = new Thickness(0, 20),
                StrokeShape = new RoundRectangle { CornerRadius = 16 }
            };
            // The card background is a two-stop gradient over the default brush geometry, fading
            // from the board surface colour to the deeper board colour.
            var background = new LinearGradientBrush();
            background.GradientStops.Add(new GradientStop(Theme.BoardSurface, 0f));
            background.GradientStops.Add(new GradientStop(Theme.BoardDeep, 1f));
            card.Background = background;

            var content = new VerticalStackLayout
            {
                Spacing = 14,
                HorizontalOptions = LayoutOptions.Center
            };
            content.Children.Add(new Label
            {
                Text = "🔒",
                FontSize = 48,
                HorizontalOptions = LayoutOptions.Center
            });
            content.Children.Add(new Label
            {
                Text = "المنهج مقيّد",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center
            });
            content.Children.Add(new Label
            {
                Text = "الدروس متاحة في الاشتراك الأساسي والمتقدم،\nأو لطلاب aldavia بكود دعوة.",
                FontSize = 13,
                TextColor = Theme.SilkscreenDim,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            });

            var promoButton = new Button
            {
                Text = "🎟\uFE0F  إدخال كود الدعوة",
                BackgroundColor = Theme.Teal,
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 10,
                HeightRequest = 46
            };
            // After the promo page has been pushed, access is checked again and the list is
            // redrawn as either the lesson list or a fresh locked card. The check runs when the
            // push task completes.
            promoButton.Clicked += async (_, _) =>
            {
                await Navigation.PushModalAsync(new PromoCodePage(true));
                if (SubscriptionService.Instance.CanAccessLessons())
                    BuildUI();
                else
                    ShowLockedOverlay();
            };
            content.Children.Add(promoButton);

            var plansButton = new Button
            {
                Text = "عرض خطط الاشتراك",
                BackgroundColor = Colors.Transparent,
                BorderColor = Theme.Teal,
                BorderWidth = 1.2,
                TextColor = Theme.Teal,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                CornerRadius = 10,
                HeightRequest = 46
            };
            // The plans button only shows the paywall modal and does not redraw this page itself.
            plansButton.Clicked += async (_, _) =>
            {
                await Navigation.PushModalAsync(new PaywallPage());
            };
            content.Children.Add(plansButton);

            card.Content = content;
            LessonList.Children.Add(card);
        }

        /// <summary>
        /// Builds the unlocked layout from the lesson library and the progress service. The header
        /// text, progress card and lesson cards all come from the same done and total values, so
        /// they agree with each other.
        /// </summary>
        private void BuildUI()
        {
            List<Lesson> lessons = LessonLibrary.GetAll();
            LessonProgressService progress = LessonProgressService.Instance;
            // The completed count comes from the progress service, while the total is the number
            // of lessons the library returns.
            int done = progress.CompletedCount;
            int total = lessons.Count;

            SubtitleLbl.Text = $"{done}/{total} مكتمل";
            // XP is the completed count times 40, for example 5 completed lessons show 200 XP. It
            // does not add up each lesson's own XpReward value.
            XpLbl.Text = $"⭐ {done * 40} XP";

            // The list is rebuilt from scratch on each call because OnAppearing and the promo flow
            // can both call this method repeatedly.
            LessonList.Children.Clear();
            LessonList.Children.Add(MakeProgressCard(done, total));

            // The two study banners appear only for advanced subscribers. The review banner passes
            // no minimum level, so tapping it always opens its link. The second banner passes
            // Intermediate, so its tap first runs the class-level gate in MakeStudyBanner.
            if (SubscriptionService.Instance.Current.IsAdvanced)
            {
                LessonList.Children.Add(MakeStudyBanner(
                    "📚",
                    "مركز المراجعة",
                    "المستوى الأول — ملخّصات وبطاقات وتدريب واختبارات على كل الوحدات.",
                    "دائم ✦",
                    "https://aldavia.example/review",
                    "rev",
                    Theme.Teal,
                    Theme.TealSoft,
                    null));
                LessonList.Children.Add(MakeStudyBanner(
                    "🧠",
                    "المستوى الثاني — البرمجة",
                    "الشروط والتكرارات بأمثلة على LED وسيرفو وبازر وموتور وزر.",
                    "جديد ✦",
                    "https://aldavia.example/level2",
                    "lv2",
                    Theme.Copper,
                    Theme.CopperSoft,
                    SkillLevel.Intermediate));
            }

            // Each lesson card's completed flag is looked up by lesson Id, and cards are added in
            // the order the library returns them.
            foreach (Lesson lesson in lessons)
                LessonList.Children.Add(MakeLessonCard(lesson, progress.IsCompleted(lesson.Id)));
        }

        /// <summary>
        /// Returns the amber progress card, whose bar fills a share of the track equal to done
        /// divided by total.
        /// </summary>
        private View MakeProgressCard(int done, int total)
        {
            // A zero total gives 0 instead of dividing by zero, so an empty library shows an empty
            // bar.
            double pct = total == 0 ? 0 : (double)done / total;

            // Both stops use the same colour, so the bar brush draws one solid amber.
            var barStops = new GradientStopCollection();
            barStops.Add(new GradientStop(Theme.Amber, 0f));
            barStops.Add(new GradientStop(Theme.Amber, 1f));
            var bar = new BoxView
            {
                CornerRadius = 4,
                HeightRequest = 8,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 0,
                Background = new LinearGradientBrush(barStops, new Point(0, 0), new Point(1, 0))
            };

            // The track is a one-row grid, so the bar sits over the background BoxView. Its width
            // starts at 0 and is set only once the track knows its real width.
            var track = new Grid { HeightRequest = 8 };
            track.Children.Add(new BoxView
            {
                CornerRadius = 4,
                HeightRequest = 8,
                Color = Theme.BoardRaised
            });
            // The width is recomputed on every size change, for example pct 3/8 = 0.375 on a
            // 400-wide track gives a 150-wide bar. Because the lambda captures pct, the fraction
            // stays fixed until BuildUI makes a new card.
            track.SizeChanged += (_, _) => bar.WidthRequest = track.Width * pct;
            track.Children.Add(bar);

            var cardStops = new GradientStopCollection();
            cardStops.Add(new GradientStop(Theme.AmberSoft, 0f));
            cardStops.Add(new GradientStop(Theme.AmberSoft, 1f));
            var card = new Border
            {
                Padding = new Thickness(16, 14),
                Stroke = Theme.AmberSoft,
                StrokeThickness = 1.5,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
                Background = new LinearGradientBrush(cardStops, new Point(0, 0), new Point(1, 1)),
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(Theme.Amber),
                    Opacity = 0.15f,
                    Offset = new Point(0, 4),
                    Radius = 14f
                }
            };

            var content = new VerticalStackLayout { Spacing = 10 };
            content.Children.Add(new Label
            {
                Text = "📊  تقدّمك في الدروس",
                TextColor = Theme.Amber,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold
            });
            content.Children.Add(track);
            content.Children.Add(new Label
            {
                Text = $"أكملت {done} من أصل {total} درس",
                TextColor = Theme.SilkscreenDim,
                FontSize = 11
            });
            card.Content = content;
            return card;
        }

        /// <summary>
        /// Builds a tappable banner with an icon title, subtitle, badge and arrow, coloured by
        /// accent for the stroke and shadow and by accentSoft for the fill. baseUrl and examTag are
        /// passed to ExamService to build the link. minLevel, when set, is the lowest class level
        /// allowed to open it.
        /// </summary>
        private View MakeStudyBanner(string icon, string titleText, string subText, string badgeText, string baseUrl, string examTag, Color accent, Color accentSoft, SkillLevel? minLevel = null)
        {
            var title = new Label
            {
                Text = icon + "  " + titleText,
                TextColor = Colors.White,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
            };
            var sub = new Label
            {
                Text = subText,
                TextColor = Theme.Silkscreen,
                FontSize = 11.5
            };
            var badge = new Label
            {
                Text = badgeText,
                TextColor = Theme.Silkscreen,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold
            };
            var arrow = new Label
            {
                Text = "→",
                TextColor = Colors.White,
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };

            var info = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            info.Children.Add(title);
            info.Children.Add(sub);
            info.Children.Add(badge);

            // A star column for the text and an auto column for the arrow keep the arrow at the
            // trailing edge while the text takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 12
            };
            grid.Add(info, 0, 0);
            grid.Add(arrow, 1, 0);

            var stops = new GradientStopCollection();
            stops.Add(new GradientStop(accentSoft, 0f));
            stops.Add(new GradientStop(accentSoft, 1f));
            var card = new Border
            {
                Padding = new Thickness(16, 14),
                Stroke = accent,
                StrokeThickness = 1.4,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
                Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1)),
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(accent),
                    Opacity = 0.22f,
                    Offset = new Point(0, 4),
                    Radius = 16f
                },
                Content = grid
            };

            card.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // Teachers skip the level gate, and banners without a minimum level skip it
                    // too.
                    if (minLevel.HasValue && !ClassroomService.Instance.IsTeacher)
                    {
                        SkillLevel needed = minLevel.Value;
                        try
                        {
                            // The class level is refreshed before comparing. If the refresh
                            // throws, the error is swallowed and the check uses whatever MyLevel
                            // already holds.
                            await ClassroomService.Instance.RefreshMyLevelAsync();
                        }
                        catch
                        {
                        }

                        SkillLevel? myLevel = ClassroomService.Instance.MyLevel;
                        // The check uses the enum's order, so any level ranked below the needed
                        // one is blocked. No level at all means the user has not joined a class
                        // and is blocked as well.
                        if (!myLevel.HasValue || myLevel.Value < needed)
                        {
                            // The refresh awaited above may finish after the page has left its
                            // window. A null Handler means the page is no longer attached, so the
                            // method returns without showing an alert.
                            if (Handler == null)
                                return;

                            // The message has two forms: one for a user with no class, and one
                            // naming the class's current level along with the Intermediate and
                            // Advanced names that unlock the banner.
                            string message = !myLevel.HasValue
                                ? "المستوى الثاني بيتفتح حسب مستوى فصلك، وإنت لسه مش منضم لفصل."
                                : $"فصلك مستواه «{SkillLevels.NameAr(myLevel.Value)}»، والمستوى الثاني بيفتح لفصول " +
                                  $"«{SkillLevels.NameAr(SkillLevel.Intermediate)}» و«{SkillLevels.NameAr(SkillLevel.Advanced)}».";
                            try
                            {
                                // A failure to show the alert is ignored, and the tap still ends
                                // without opening the link.
                                await DisplayAlertAsync("المستوى الثاني", message + " كلّم معلّمك عشان يرفع مستوى فصلك.", "تمام");
                            }
                            catch
                            {
                            }
                            return;
                        }
                    }

                    string url;
                    try
                    {
                        // The study URL comes from ExamService using the base URL and the tag. If
                        // building it throws, the base URL is opened with a fixed fragment
                        // appended instead.
                        url = await new ExamService().BuildStudyUrlAsync(baseUrl, examTag);
                    }
                    catch
                    {
                        url = baseUrl + "#adv=1";
                    }
                    await AppWindow.OpenLinkAsync(this, url);
                })
            });
            return card;
        }

        /// <summary>
        /// Builds one lesson card whose colours, number badge and arrow change with the completed
        /// flag. Tapping the card opens the lesson.
        /// </summary>
        private View MakeLessonCard(Lesson lesson, bool completed)
        {
            string accent = completed ? "#5FE3A6" : "#F0BB5C";
            string gradientStart = completed ? "#10352B" : "#332C18";
            string gradientEnd = completed ? "#10352B" : "#8A9CC2";
            // A completed lesson shows a check mark in its badge, while an open lesson shows its
            // OrderIndex.
            string numberText = completed ? "✓" : $"{lesson.OrderIndex}";
            string numberColor = completed ? "#5FE3A6" : "#F0BB5C";
            string titleColor = completed ? "#5FE3A6" : "#EAF0FA";

            var numberBox = new Border
            {
                WidthRequest = 44,
                HeightRequest = 44,
                Stroke = Color.FromArgb(accent),
                StrokeThickness = 2,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                BackgroundColor = Color.FromArgb(completed ? "#10352B" : "#332C18"),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = numberText,
                    TextColor = Color.FromArgb(numberColor),
                    FontSize = completed ? 20 : 17,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };

            var info = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            info.Children.Add(new Label
            {
                Text = lesson.Icon + "  " + lesson.TitleAr,
                TextColor = Color.FromArgb(titleColor),
                FontSize = 15,
                FontAttributes = FontAttributes.Bold
            });
            // The description is cut to at most two lines with a trailing ellipsis so that every
            // card keeps a similar height.
            info.Children.Add(new Label
            {
                Text = lesson.DescAr,
                TextColor = Theme.SilkscreenDim,
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            });

            // The meta row shows the section count, quiz count, duration and XP reward, all read
            // straight from the lesson. Only the XP label takes the accent colour.
            var meta = new HorizontalStackLayout { Spacing = 14 };
            meta.Children.Add(new Label
            {
                Text = $"📖 {lesson.Sections.Count} أقسام",
                TextColor = Theme.SilkscreenFaint,
                FontSize = 10
            });
            meta.Children.Add(new Label
            {
                Text = $"❓ {lesson.Quiz.Count} أسئلة",
                TextColor = Theme.SilkscreenFaint,
                FontSize = 10
            });
            meta.Children.Add(new Label
            {
                Text = $"⏱\uFE0F {lesson.DurationMinutes} دقيقة",
                TextColor = Theme.Teal,
                FontSize = 10
            });
            meta.Children.Add(new Label
            {
                Text = $"⭐ +{lesson.XpReward} XP",
                TextColor = Color.FromArgb(accent),
                FontSize = 10
            });
            info.Children.Add(meta);

            var arrow = new Label
            {
                Text = completed ? "✓" : "→",
                TextColor = Color.FromArgb(accent),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 12
            };
            grid.Add(numberBox, 0, 0);
            grid.Add(info, 1, 0);
            grid.Add(arrow, 2, 0);

            // The card fill goes from gradientStart to gradientEnd along the diagonal. A completed
            // card uses the same colour for both stops, so it looks flat.
            var stops = new GradientStopCollection();
            stops.Add(new GradientStop(Color.FromArgb(gradientStart), 0f));
            stops.Add(new GradientStop(Color.FromArgb(gradientEnd), 1f));
            var card = new Border
            {
                Padding = new Thickness(14, 14),
                Stroke = Color.FromArgb(accent),
                StrokeThickness = 1.2,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
                Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1)),
                Shadow = new Shadow
                {
                    Brush = new SolidColorBrush(Color.FromArgb(accent)),
                    Opacity = completed ? 0.2f : 0.15f,
                    Offset = new Point(0, 4),
                    Radius = 16f
                },
                Content = grid
            };

            // The Command captures this card's own lesson, so each card opens the lesson it was
            // built for.
            card.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => OpenLesson(lesson))
            });
            return card;
        }

        /// <summary>
        /// Each tap creates a new 840 by 620 window holding a LessonDetailPage, titled with the
        /// lesson's Arabic title. If there is no current application, nothing opens.
        /// </summary>
        private void OpenLesson(Lesson lesson)
        {
            var window = new Window(new LessonDetailPage(lesson, true))
            {
                Title = "📚  " + lesson.TitleAr,
                Width = 840,
                Height = 620
            };
            Application.Current?.OpenWindow(window);
        }

        /// <summary>
        /// As an async void event handler, any exception from PopAsync is not returned to the
        /// caller that raised the event.
        /// </summary>
        private async void OnBackClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
