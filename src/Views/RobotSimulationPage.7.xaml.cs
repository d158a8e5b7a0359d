/*
 * Part of the robot simulation page that stages the code drawer off-screen before it slides in,
 * and holds the operator choices for the visual code editor.
 */
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using CylaRex.Services;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services.Firmware;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Text.Json;

namespace CylaRex.Views
{
    public partial class RobotSimulationPage : ContentPage
    {
        // Shifts the drawer off-screen (right) so it's ready to slide in.
        void PrepareCodeDrawer()
        {
            // Leaves the drawer untouched if it is already open or shown, or if the page is not
            // yet attached to a native handler.
            if (_codePanelOpen || CodeDrawer.IsVisible || Handler == null) return;
            // Sets the offset before showing the drawer, so it never appears in its resting place
            // before sliding.
            CodeDrawer.TranslationX = DrawerWidth;
            CodeDrawer.IsVisible    = true;
        }

        // ===================================================================
        //  Shared choice lists for the visual code editor
        // ===================================================================

        private static readonly string[] _opLabels =
            { "==", "!=", ">", "<", ">=", "<=" };
        /// <summary>
        /// Parallel to _opLabels by index: index 2 pairs "&gt;" with Greater. Both arrays must keep
        /// the same length and order.
        /// </summary>
        private static readonly ConditionOperator[] _opValues =
        {
            ConditionOperator.Equal, ConditionOperator.NotEqual,
            ConditionOperator.Greater, ConditionOperator.Less,
            ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual
        };
    }
}
