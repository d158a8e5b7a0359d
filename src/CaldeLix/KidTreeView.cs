/*
 * A vertical panel that shows a decision tree: a divider and title row, the question, a
 * GraphicsView that draws Tree, the two branch names below it, an optional reason line and a fixed
 * explanatory note. Set replaces all the texts at once and passes lit to Tree before redrawing.
 * Redraw only repaints, for use when Tree has been changed directly.
 */
using CylaRex.CaldeLix.Scenes;

namespace CylaRex.CaldeLix;

/// the decision tree a rover is actually following, drawn as a question and two branches
public sealed class KidTreeView : VerticalStackLayout
{
    /// <summary>
    /// The drawable is public so callers can change it and then call Redraw to show the change.
    /// </summary>
    public KidTreeDrawable Tree { get; } = new();

    private readonly GraphicsView _view;
    private readonly Label _question, _leftName, _rightName, _why;

    public KidTreeView(double height = 150)
    {
        Spacing = 6;
        // Requires a running Application, and every style and colour key looked up below must
        // exist in its resources.
        var resources = Application.Current!.Resources;
        Children.Add(new BoxView { HeightRequest = 1, Color = (Color)resources["TraceLine"], Margin = new Thickness(0, 2, 0, 4) });
        Children.Add(new HorizontalStackLayout
        {
            Spacing = 8, HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "\uF0E8", Style = (Style)resources["IconGlyph"], FontSize = 18, TextColor = (Color)resources["Teal"], VerticalOptions = LayoutOptions.Center },
                new Label { Text = "شجرة القرار", Style = (Style)resources["TileTitle"], FontSize = 18, VerticalOptions = LayoutOptions.Center },
            },
        });

        Children.Add(_question = new Label { Style = (Style)resources["TileTitle"], FontSize = 17, TextColor = (Color)resources["Amber"], HorizontalTextAlignment = TextAlignment.Center });
        Children.Add(_view = new GraphicsView { Drawable = Tree, HeightRequest = height, FlowDirection = FlowDirection.RightToLeft });

        // With right-to-left flow, column 0 is laid out on the right, so _leftName appears at the
        // right edge.
        var grid = new Grid { FlowDirection = FlowDirection.RightToLeft };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _leftName = new Label { Style = (Style)resources["TileTitle"], FontSize = 16, HorizontalTextAlignment = TextAlignment.Center };
        _rightName = new Label { Style = (Style)resources["TileTitle"], FontSize = 16, HorizontalTextAlignment = TextAlignment.Center };
        grid.Add(_leftName, 0, 0);
        grid.Add(_rightName, 1, 0);
        Children.Add(grid);

        Children.Add(_why = new Label { Style = (Style)resources["TileTitle"], FontSize = 17, HorizontalTextAlignment = TextAlignment.Center });
        Children.Add(new Label
        {
            Style = (Style)resources["BodyText"], FontSize = 12.5, HorizontalTextAlignment = TextAlignment.Center,
            Text = "الروبوت بيسأل سؤال، وبيمشي في الفرع اللي فيه الإجابة. الحسابات اللي جوّه الشجرة هتعرفها لما تنتقل للمستوى اللي بعده.",
        });
    }

    public void Set(string question, string leftName, string rightName, string why, bool? lit)
    {
        _question.Text = question;
        _leftName.Text = leftName;
        _rightName.Text = rightName;
        _why.Text = why;
        // An empty reason hides the label instead of leaving a blank line.
        _why.IsVisible = why.Length > 0;
        Tree.Lit = lit;
        // Invalidate makes the view draw again with the new Lit value.
        _view.Invalidate();
    }

    public void Redraw() => _view.Invalidate();
}
