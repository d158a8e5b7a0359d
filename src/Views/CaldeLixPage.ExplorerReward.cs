using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Engine;
using CylaRex.CaldeLix.Scenes;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

/// <summary>👆 The reward activity — the lab’s reinforcement scene inside the
/// explorer’s card, with its tries strip and the brain drawn as a stump.</summary>
public partial class CaldeLixPage
{
    void InitExplorerReward()
    {
        // The scene draws from the same _rl instance that RewardReset and the tree use.
        _rlScene.Lab = _rl;
        ExRewardView.Drawable = _rlScene;
        ExTriesView.Drawable = _rlTries;
        ExRewardView.SizeChanged += (_, _) =>
        { if (ExRewardView.Width > 0) ExRewardView.HeightRequest = Math.Min(ExRewardView.Width, 300); };
        _rlTree = new KidTreeView(130)
        {
            Tree = { Root = DrawRewardQuestion, Leaf = DrawRewardAnswer },
        };
        ExRewardTreeHost.Content = _rlTree;
        RewardReset("وصّلني للعبة!\nهتعلّم لوحدي.");
    }
}
