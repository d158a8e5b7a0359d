/*
 * Builds the editor rows for the motor, digital write, analogWrite and servo blocks on this page.
 * Each builder wraps a one-row Grid in a BlockShell and places labels, pickers and value controls
 * in fixed columns. The last column always holds a delete button. Pickers and value controls write
 * straight back into the CodeBlock they were built for, and the motor and direction pickers report
 * each change through NotifyCodeModified. Motor pins are never typed in: they are copied from
 * _config.MotorPins for whichever motor, A or B, the block uses.
 */
using CylaRex.Engine;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    /// <summary>
    /// Builds the motor block from a motor choice, a direction and a speed that ValueOrVarControls
    /// offers as a fixed value or a variable. The speed setter clamps to 0–255, so an entered 300
    /// is stored as 255 and -5 as 0.
    /// </summary>
    private View MakeMotorControlBlock(CodeBlock block)
    {
        var shell   = BlockShell("#1A1008", block);
        var content = new VerticalStackLayout { Spacing = 4 };

        var (speedView, varView, varSwitch) = ValueOrVarControls(block,
            block.MotorSpeed,
            v => block.MotorSpeed = Math.Clamp(v, 0, 255),
            "#2A1800");

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),   // accent
                new ColumnDefinition(GridLength.Auto),     // title
                new ColumnDefinition(new GridLength(100)), // motor A/B
                new ColumnDefinition(new GridLength(100)), // direction
                new ColumnDefinition(GridLength.Auto),     // "speed"
                new ColumnDefinition(new GridLength(60)),  // slider / entry
                new ColumnDefinition(GridLength.Auto),     // "var"
                new ColumnDefinition(GridLength.Auto),     // toggle
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),  // ✕
            },
            ColumnSpacing = 6,
        };

        row.Add(AccentBar("#F97316"), 0, 0);
        row.Add(Lbl("🤖 motor", "#F97316", true), 1, 0);

        // Motor selection picker inside a styled pill Border (same as
        // direction picker).
        var motorPicker = new Picker
        {
            BackgroundColor = Colors.Transparent,
            TextColor       = Colors.White,
            FontSize        = BlkFont,
            HorizontalOptions = LayoutOptions.Fill,
        };
        // Index 0 means motor A and index 1 means motor B. Both the handler and the pre-selection
        // below depend on this order.
        motorPicker.Items.Add("A (Left)");
        motorPicker.Items.Add("B (Right)");
        // Copies the chosen motor's whole pin triple from _config.MotorPins, so the enable pin and
        // both input pins always belong to the same motor.
        motorPicker.SelectedIndexChanged += (_, _) =>
        {
            var (enA, in1A, in2A, enB, in1B, in2B) = _config.MotorPins;
            bool isB = motorPicker.SelectedIndex == 1;
            block.MotorEnaPin = isB ? enB  : enA;
            block.MotorIn1Pin = isB ? in1B : in1A;
            block.MotorIn2Pin = isB ? in2B : in2A;
            NotifyCodeModified();
        };
        // Pre-select based on existing pins
        {
            var (enA, in1A, in2A, enB, in1B, in2B) = _config.MotorPins;
            // Chooses B when the enable pin equals enB, or when it matches neither enable pin but
            // In1 equals in1B or in2B. Everything else, including pins that fit neither motor,
            // falls back to A. With enA 5 and enB 6, for example, a block with enable 9 and In1
            // equal to in2B shows as B. Because the handler is already attached, this assignment
            // also runs it.
            motorPicker.SelectedIndex =
                (block.MotorEnaPin == enB) ||
                (block.MotorEnaPin != enA &&
                 (block.MotorIn1Pin == in1B || block.MotorIn1Pin == in2B)) ? 1 : 0;
        }
        // Ensure block pins match the selected motor
        {
            // Rewrites the block's pins to the selected motor's triple, so a block whose pins
            // matched neither motor ends up with motor A's pins and the block agrees with the
            // picker.
            var (enA, in1A, in2A, enB, in1B, in2B) = _config.MotorPins;
            bool isB = motorPicker.SelectedIndex == 1;
            block.MotorEnaPin = isB ? enB  : enA;
            block.MotorIn1Pin = isB ? in1B : in1A;
            block.MotorIn2Pin = isB ? in2B : in2A;
        }

        var motorPill = new Border
        {
            Content         = motorPicker,
            StrokeThickness = 0,
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
        };
        // Column 8 is the star spacer, which pushes the delete button to the right edge.
        row.Add(motorPill, 2, 0);
        row.Add(DirectionPicker(block), 3, 0);
        row.Add(Lbl("speed"), 4, 0);
        // The fixed-value view and the variable view share column 5 and occupy the same cell.
        row.Add(speedView, 5, 0);
        row.Add(varView,   5, 0);
        row.Add(Lbl("var", "#888", false), 6, 0);
        row.Add(varSwitch, 7, 0);
        row.Add(DeleteBtn(block), 9, 0);

        content.Children.Add(row);
        shell.Content = content;
        return shell;
    }

    /// <summary>
    /// Builds the pill-shaped direction picker for the motor block. The block stores the direction
    /// as a string. Any value other than "Backward" or "Stop", null included, shows as Forward, and
    /// the handler writes Forward for every index other than 1 or 2. The initial SelectedIndex
    /// assignment runs the handler too, so an unknown direction is rewritten as Forward.
    /// </summary>
    private View DirectionPicker(CodeBlock block)
    {
        var picker = new Picker
        {
            BackgroundColor   = Colors.Transparent,
            TextColor         = Colors.White,
            FontSize          = BlkFont,
            HorizontalOptions = LayoutOptions.Fill,
        };
        picker.Items.Add("Forward");
        picker.Items.Add("Backward");
        picker.Items.Add("Stop");
        picker.SelectedIndexChanged += (_, _) =>
        {
            block.MotorDirection = picker.SelectedIndex switch { 1 => "Backward", 2 => "Stop", _ => "Forward" };
            NotifyCodeModified();
        };
        picker.SelectedIndex = block.MotorDirection switch { "Backward" => 1, "Stop" => 2, _ => 0 };
        return new Border
        {
            Content         = picker,
            StrokeThickness = 0,
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
        };
    }

    /// <summary>
    /// Builds the digital write block. Its pin and state pickers are bound to SelectedPin and
    /// SelectedState through getter and setter lambdas. The state picker sits in the star column,
    /// so it takes the width left before the delete button.
    /// </summary>
    private View MakeDigitalWriteBlock(CodeBlock block)
    {
        var shell = BlockShell("#161F2C", block);

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(82)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),
            },
            ColumnSpacing = 6,
        };

        row.Add(AccentBar("#58A6FF"), 0, 0);
        row.Add(Lbl("💡 set digital pin"), 1, 0);
        row.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        row.Add(Lbl("to"), 3, 0);
        row.Add(StatePicker(block, b => b.SelectedState, (b, v) => b.SelectedState = v), 4, 0);
        row.Add(DeleteBtn(block), 5, 0);

        shell.Content = row;
        return shell;
    }

    /// <summary>
    /// Builds the analogWrite block. Its pin comes from PwmPinPicker rather than PinPicker, and its
    /// value is clamped to 0–255 on every write.
    /// </summary>
    private View MakeAnalogWriteBlock(CodeBlock block)
    {
        var shell = BlockShell("#0D1B2A", block);

        var (valueView, varView, varSwitch) = ValueOrVarControls(block,
            block.PwmValue,
            v => block.PwmValue = Math.Clamp(v, 0, 255),
            "#0A2A4A");

        // analogWrite only works on PWM pins.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),   // accent
                new ColumnDefinition(GridLength.Auto),     // "📊 analogWrite"
                new ColumnDefinition(new GridLength(76)),  // PWM pin picker
                new ColumnDefinition(GridLength.Auto),     // "value"
                new ColumnDefinition(new GridLength(72)),  // slider | entry
                new ColumnDefinition(GridLength.Auto),     // "var"
                new ColumnDefinition(GridLength.Auto),     // toggle
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),  // ✕
            },
            ColumnSpacing = 5,
        };

        row.Add(AccentBar("#58A6FF"), 0, 0);
        row.Add(Lbl("📊 analogWrite", "#58A6FF", true), 1, 0);
        row.Add(PwmPinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        row.Add(Lbl("value"), 3, 0);
        row.Add(valueView,  4, 0);
        row.Add(varView,    4, 0);
        row.Add(Lbl("var", "#BB86FC", false), 5, 0);
        row.Add(varSwitch,  6, 0);
        row.Add(DeleteBtn(block), 8, 0);

        shell.Content = row;
        return shell;
    }

    /// <summary>
    /// Builds the servo block. Its pin is stored in ServoPin rather than SelectedPin, and its angle
    /// is clamped to 0–180, so 200 is stored as 180.
    /// </summary>
    private View MakeServoWriteBlock(CodeBlock block)
    {
        var shell = BlockShell("#0A1A1E", block);

        var (valueView, varView, varSwitch) = ValueOrVarControls(block,
            block.ServoAngle,
            v => block.ServoAngle = Math.Clamp(v, 0, 180),
            "#0D2A30");

        // PwmPinPicker for servo (must be PWM-capable).
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),   // accent
                new ColumnDefinition(GridLength.Auto),     // "🎯 servo"
                new ColumnDefinition(new GridLength(70)),  // PWM pin picker
                new ColumnDefinition(GridLength.Auto),     // ".write("
                new ColumnDefinition(new GridLength(60)),  // slider | entry
                new ColumnDefinition(GridLength.Auto),     // "°)"
                new ColumnDefinition(GridLength.Auto),     // "var"
                new ColumnDefinition(GridLength.Auto),     // toggle
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),  // ✕
            },
            ColumnSpacing = 5,
        };

        row.Add(AccentBar("#22D3EE"), 0, 0);
        row.Add(Lbl("🎯 servo", "#22D3EE", true), 1, 0);
        row.Add(PwmPinPicker(block, b => b.ServoPin, (b, v) => b.ServoPin = v), 2, 0);
        row.Add(Lbl(".write("), 3, 0);
        row.Add(valueView,  4, 0);
        row.Add(varView,    4, 0);
        row.Add(Lbl("°)"), 5, 0);
        row.Add(Lbl("var", "#BB86FC", false), 6, 0);
        row.Add(varSwitch,  7, 0);
        row.Add(DeleteBtn(block), 9, 0);

        shell.Content = row;
        return shell;
    }
}
