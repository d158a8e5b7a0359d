/*
 * Runs the interactive teaching round. Six robot positions are asked in shuffled order, and each
 * stop or go tap hands its answer to ExplorerTeach. Once all six are answered, the run button
 * replaces the teach row. ExplorerStart resets the round, normal or reversed, and ExplorerAsk
 * redraws the prompt from _exAsked and _exQueue.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;

namespace CylaRex.Views;

// ثانياً — متفاعل: إنتي بتجربي، والروبوت ذاكر اللي علمتيه.
public partial class CaldeLixPage
{
    private KidTreeView? _exStopTree;

    private void InitExplorer()
    {
        ExplorerView.Drawable = _exScene;
        // One status dot per position, matching the six positions asked in each round.
        for (int i = 0; i < 6; i++)
        {
            var dot = new Border { WidthRequest = 18, HeightRequest = 18, StrokeShape = new RoundRectangle { CornerRadius = 9 }, StrokeThickness = 2 };
            _exDots.Add(dot); ExplorerDots.Children.Add(dot);
        }
        _exStopTree = new KidTreeView(140);
        _exStopTree.Tree.Root = DrawStopQuestion;
        _exStopTree.Tree.Leaf = DrawStopAnswer;
        _exStopTree.Tree.RootShare = 0.56f;
        _exStopTree.Tree.RootMax = 260;
        ExStopTreeHost.Content = _exStopTree;
        ExplorerStart(false);
    }

    /// <summary>
    /// Records whether the current round was started in reversed mode.
    /// </summary>
    private bool _exReversed;

    private void ExplorerStart(bool reversed)
    {
        _exReversed = reversed;
        _ep.Reset(); _exExamples.Clear();
        _exQueue.Clear();
        // Each round asks positions 0 to 5 once each in random order; Take(6) keeps all six.
        int[] order = Enumerable.Range(0, 6).ToArray();
        Random.Shared.Shuffle(order);
        _exQueue.AddRange(order.Take(6));
        _exAsked = 0;
        // The reverse button shows only after a successful round, and never during a reversed one.
        ExplorerReverseBtn.IsVisible = _exSucceededOnce && !reversed;
        ExplorerAsk(reversed ? "علّمني غلط!" : "ساعدني أتعلّم!");
    }

    // امشي ولا اقف؟ — السؤال اللي الروبوت بيسأله في كل مكان من الستة.
    private void ExplorerAsk(string? lead = null)
    {
        // _exAsked is also the index into _exQueue; at 6 the queue is used up and the round
        // switches from teaching to running.
        bool asking = _exAsked < 6;
        ExplorerTeachRow.IsVisible = asking; ExplorerRunBtn.IsVisible = !asking;
        ShowStopTree(null, null);
        _exScene.SonarPhase = -1;
        if (asking)
        {
            _exScene.RobotPos = _exQueue[_exAsked]; _exScene.Decision = null;
            ExplorerSayLbl.Text = (lead is null ? "امشي ولا اقف؟" : lead + "\nامشي ولا اقف؟");
        }
        else { _exScene.RobotPos = 5; _exScene.Decision = null; ExplorerSayLbl.Text = "دوس جرّب!"; }
        RefreshExplorer();
    }
    private void OnExplorerStop(object? s, TappedEventArgs e) => ExplorerTeach(true);
    private void OnExplorerGo(object? s, TappedEventArgs e) => ExplorerTeach(false);
}
