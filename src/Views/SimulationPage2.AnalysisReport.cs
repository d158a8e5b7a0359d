/*
 * Renders one section of the circuit analysis report into AnalysisReportContent, and turns wire
 * labels into display text and teaching explanations. AddAnalysisSection counts errors and
 * warnings in the given issues, appends a header with the title and a status summary, then appends
 * one bordered card per issue. Each call only appends, so sections appear in the order the caller
 * invokes it. CleanWireLabel removes the polarity text that GetCircuitExplanation looks for, so
 * that explanation only comes out when it is given the uncleaned label.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Text.Json;
using System.Text.Json.Serialization;
using CylaRex.Services;
using CylaRex.Helpers;
using System.Collections.Generic;
using System.Linq;
using System;
using CylaRex.Models;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// accentHex must be a string that Color.FromArgb can parse, and issues must be non-null
    /// because Count is called on it.
    /// </summary>
    void AddAnalysisSection(string icon, string titleAr, string accentHex,
        List<AnalysisIssue> issues)
    {
        var accent = Color.FromArgb(accentHex);
        // Severities other than Error and Warning are counted in neither total, but they still get
        // a card below.
        int errors   = issues.Count(i => i.Severity == IssueSeverity.Error);
        int warnings = issues.Count(i => i.Severity == IssueSeverity.Warning);

        // Errors take priority. With 2 errors and 1 warning, both counts are joined by a dot. With
        // 0 errors and 3 warnings, only the warning count shows. An empty list shows the
        // no-problems text.
        string statusTxt = issues.Count == 0 ? "✅  لا توجد مشاكل" :
                            errors > 0 ? $"❌  {errors} خطأ"+(warnings>0?$"  ·  ⚠️ {warnings} تحذير":"") :
                            $"⚠️  {warnings} تحذير";
        // Makes the same three-way choice as the status text, so the colour always matches the
        // wording.
        var statusCol = issues.Count == 0 ? Color.FromArgb("#3FB950") :
                        errors > 0        ? Color.FromArgb("#FF6B6B") :
                                            Color.FromArgb("#E3B341");

        // Section header
        var header = new Grid
        {
            BackgroundColor = Theme.BoardSurface,
            Padding = new Thickness(BlkFont, 9),
            Margin  = new Thickness(0,8,0,0),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        header.Add(new HorizontalStackLayout { Spacing=6,
            Children = {
                new Label { Text=icon, FontSize=BlkBtnFnt, VerticalOptions=LayoutOptions.Center },
                new Label { Text=titleAr, TextColor=accent, FontSize=BlkFont+1,
                            FontAttributes=FontAttributes.Bold, VerticalOptions=LayoutOptions.Center }
            }
        }, column: 0);
        // Column 1 is Auto-sized, so the status stays whole at the end while the title column
        // takes the remaining Star width.
        header.Add(new Label { Text=statusTxt, TextColor=statusCol, FontSize=BlkFont-1,
            VerticalOptions=LayoutOptions.Center, HorizontalOptions=LayoutOptions.End }, column: 1);

        // The header is added before the empty check, so a section with no issues still shows its
        // status line.
        AnalysisReportContent.Children.Add(new Border {
            BackgroundColor = Theme.BoardSurface, StrokeThickness=0,
            Margin = new Thickness(0,8,0,0), Content = header });

        if (issues.Count == 0) return;

        foreach (var issue in issues)
        {
            // Any severity other than Error uses the warning palette.
            bool isError = issue.Severity == IssueSeverity.Error;
            var bgCol  = isError ? Color.FromArgb("#1C0D0D") : Color.FromArgb("#1A1700");
            var brdCol = isError ? Color.FromArgb("#6E1A1A") : Color.FromArgb("#4A3800");
            var txtCol = isError ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#E3B341");

            var stack = new VerticalStackLayout { Spacing=4, Padding=new Thickness(BlkFont, 10) };
            stack.Add(new HorizontalStackLayout { Spacing=6,
                Children = {
                    new Label { Text=issue.Icon, FontSize=13, VerticalOptions=LayoutOptions.Center },
                    new Label { Text=issue.TitleAr, TextColor=txtCol, FontSize=BlkFont,
                                FontAttributes=FontAttributes.Bold, VerticalOptions=LayoutOptions.Center,
                                LineBreakMode=LineBreakMode.WordWrap }
                }});
            // The 18-unit left margin indents the explanation and fix lines under the title text.
            stack.Add(new Label { Text=issue.ExplanationAr,
                TextColor=Theme.Silkscreen, FontSize=BlkFont-1,
                LineBreakMode=LineBreakMode.WordWrap,
                Margin=new Thickness(18,2,0,0) });
            stack.Add(new Label { Text=issue.FixAr,
                TextColor=Color.FromArgb("#58A6FF"), FontSize=BlkFont-1,
                LineBreakMode=LineBreakMode.WordWrap,
                Margin=new Thickness(18,2,0,0) });

            // Cards follow the header in the same order as the issues list.
            AnalysisReportContent.Children.Add(new Border {
                BackgroundColor = bgCol,
                Stroke = new SolidColorBrush(brdCol), StrokeThickness=1,
                Margin = new Thickness(0,4,0,0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius=8 },
                Content = stack
            });
        }
    }

    /// <summary>
    /// The longer polarity suffix is removed first. If the bare marker were stripped first, the
    /// polarity words would be left behind. For example, "X ⚠️ قطبية مقلوبة!" becomes "X".
    /// </summary>
    static string CleanWireLabel(string label) =>
        label.Replace(" ⚠️ قطبية مقلوبة!", "").Replace(" ⚠️", "").Trim();

    /// <summary>
    /// Checks run top to bottom and the first matching substring wins, so a label containing
    /// several keywords gets only the earliest explanation. Contains here is ordinal and
    /// case-sensitive.
    /// </summary>
    static string GetCircuitExplanation(string label)
    {
        // Tested first, so a reversed VCC or GND wire gets the polarity explanation rather than
        // the plain missing-pin one.
        if (label.Contains("قطبية مقلوبة"))
            return "القطبية المقلوبة تعني أن الطرف الموجب (+) موصل بالخط السالب أو العكس. " +
                   "هذا قد يتلف المكوّن في الواقع — تأكد دائماً أن (+) يذهب للخط الموجب و(−) للخط السالب.";

        if (label.Contains("VCC"))
            return "دبوس الطاقة (VCC) يجب توصيله بالخط الموجب (+) من مصدر الطاقة " +
                   "حتى يحصل المكوّن على الكهرباء اللازمة للعمل.";

        if (label.Contains("GND"))
            return "دبوس الأرضي (GND) يجب توصيله بالخط السالب (−) لإكمال الدائرة الكهربائية. " +
                   "بدون الأرضي، التيار لا يمكنه العودة لمصدره.";

        if (label.Contains("IN1") || label.Contains("IN2"))
            return "دبابيس IN1/IN2 تتحكم في اتجاه دوران المحرك الأول عبر درايفر L298N. " +
                   "بدون توصيلها للأردوينو، الأردوينو لن يستطيع التحكم في اتجاه المحرك.";

        if (label.Contains("IN3") || label.Contains("IN4"))
            return "دبابيس IN3/IN4 تتحكم في اتجاه دوران المحرك الثاني. " +
                   "بدون توصيلها، المحرك الثاني لن يستجيب للأوامر.";

        if (label.Contains("OUT1") || label.Contains("OUT2") || label.Contains("OUT3") || label.Contains("OUT4"))
            return "دبابيس OUT هي خروج الطاقة من الدرايفر للمحرك. " +
                   "بدون توصيلها، التيار لن يصل للمحرك ولن يدور.";

        if (label.Contains("TRIG"))
            return "دبوس TRIG يرسل نبضة صوتية من المستشعر. الأردوينو يتحكم فيه لبدء القياس — " +
                   "بدون توصيله، المستشعر لن يرسل أي موجة.";

        if (label.Contains("ECHO"))
            return "دبوس ECHO يستقبل ارتداد الموجة الصوتية ويحسب الوقت. " +
                   "الأردوينو يقرأ منه المسافة — بدون توصيله، لن يُحسب أي قياس.";

        if (label.Contains("Signal") || label.Contains("OUT"))
            return "دبوس الإشارة يحمل البيانات بين المستشعر والأردوينو. " +
                   "بدون توصيله، لا يمكن للأردوينو قراءة قيم المستشعر.";

        // Returned for any label that matches none of the keywords above, including an empty
        // label.
        return "هذا الدبوس ضروري لعمل المكوّن. تأكد من توصيله بالدبوس الصحيح " +
               "على الأردوينو أو الطرف المناسب في الدائرة.";
    }
}
