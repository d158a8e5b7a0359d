/*
 * Builds the editor rows for four output blocks (motor control, digital write, PWM analog write
 * and servo write). Each row is a Grid inside the Border from BlockShell, with an accent bar in
 * column 0, a title label after it and a delete button in the last column. Each picker or entry
 * writes straight into fields of the CodeBlock it was built for, so the row and the block stay
 * bound with no separate save step. Numeric values come from ValueOrVarControls as an entry, a
 * variable bar and a switch, and the entry and bar share one grid cell. Motor pin numbers come
 * from the shared _config.MotorPins.
 */
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // ─── Block factories ──────────────────────────────────────────────────────

    // ══════════════════════════════════════════════════════
    // MOTOR CONTROL BLOCK
    // ══════════════════════════════════════════════════════
    private View MakeMotorControlBlock(CodeBlock block)
    {
        var border = BlockShell("#1A1008", block);
        // The setter passed to ValueOrVarControls below clamps speed to 0–255 before storing it,
        // so 300 is stored as 255 and -5 as 0.
        var stack = new VerticalStackLayout { Spacing = 4 };

        // speed: Entry ↔ variable choice
        var (speedEntry, speedVarBar, speedSwitch) = ValueOrVarControls(
            block, block.MotorSpeed,
            v => block.MotorSpeed = Math.Clamp(v, 0, 255),
            "#2A1800");

        // Ten columns; the speed entry and the variable bar both sit in column 5, and column 8 is
        // an empty star spacer that pushes the delete button to the right edge.
        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(4)),   // accent
            new ColumnDefinition(GridLength.Auto),     // "Robot Motor"
            new ColumnDefinition(new GridLength(100)), // motor A/B
            new ColumnDefinition(new GridLength(100)), // direction / stop picker
            new ColumnDefinition(GridLength.Auto),     // "speed" label
            new ColumnDefinition(new GridLength(60)),  // speed entry/picker
            new ColumnDefinition(GridLength.Auto),     // "var" label
            new ColumnDefinition(GridLength.Auto),     // switch
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(new GridLength(30)),  // delete
        },
            ColumnSpacing = 6
        };

        grid.Add(AccentBar("#F97316"), 0, 0);
        grid.Add(Lbl("🤖 motor", "#F97316", bold: true), 1, 0);


        // Same rounded orange pill styling as DirectionPicker, so the motor and direction pickers
        // look alike.
        var pinBdr = new Border { BackgroundColor = Color.FromArgb("#7A3800"), Padding = new Thickness(4, 0), StrokeThickness = 0 };
        pinBdr.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };
        var motorPk = new Picker { TextColor = Colors.White, BackgroundColor = Colors.Transparent, FontSize = BlkFont, HorizontalOptions = LayoutOptions.Fill };
        motorPk.Items.Add("A (Left)"); motorPk.Items.Add("B (Right)");

        motorPk.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 is "B (Right)" and index 0 is "A (Left)", so a change rewrites all three
            // pins (enable, in1, in2) from the matching motor's configured set.
            bool isMotB = motorPk.SelectedIndex == 1;
            block.MotorEnaPin = isMotB ? _config.MotorPins.ena2 : _config.MotorPins.ena1;
            block.MotorIn1Pin = isMotB ? _config.MotorPins.in2_1 : _config.MotorPins.in1_1;
            block.MotorIn2Pin = isMotB ? _config.MotorPins.in2_2 : _config.MotorPins.in1_2;
            NotifyCodeModified();
        };

        var pins = _config.MotorPins;
        // Infers the motor from the pins already stored: B when the enable pin is ena2, or when it
        // is not ena1 and In1 equals either B input pin; otherwise A. For example, an enable pin
        // matching neither motor with In1 == in2_2 selects B, while an enable pin of ena1 selects
        // A whatever the input pins are.
        motorPk.SelectedIndex = (block.MotorEnaPin == pins.ena2 ||
                                 (block.MotorEnaPin != pins.ena1 &&
                                  (block.MotorIn1Pin == pins.in2_1 || block.MotorIn1Pin == pins.in2_2))) ? 1 : 0;

        // Writes the selected motor's full pin set back into the block, so a block whose pins
        // matched only in part ends up with all three pins from one motor.
        bool initialMotB = motorPk.SelectedIndex == 1;
        block.MotorEnaPin = initialMotB ? _config.MotorPins.ena2 : _config.MotorPins.ena1;
        block.MotorIn1Pin = initialMotB ? _config.MotorPins.in2_1 : _config.MotorPins.in1_1;
        block.MotorIn2Pin = initialMotB ? _config.MotorPins.in2_2 : _config.MotorPins.in1_2;

        pinBdr.Content = motorPk;
        grid.Add(pinBdr, 2, 0);

        // Direction is a separate picker that writes only MotorDirection, independent of which
        // motor is chosen.
        grid.Add(DirectionPicker(block), 3, 0);
        grid.Add(Lbl("speed"), 4, 0);
        grid.Add(speedEntry, 5, 0);
        // Added to the same cell as speedEntry, so the two overlap in column 5.
        grid.Add(speedVarBar, 5, 0);
        grid.Add(Lbl("var", "#888", false), 6, 0);
        grid.Add(speedSwitch, 7, 0);
        // Column 8 stays empty as the spacer; the delete button takes the fixed 30-wide last
        // column.
        grid.Add(DeleteBtn(block), 9, 0);
        stack.Children.Add(grid);

        border.Content = stack;
        return border;
    }

    /// <summary>Direction Picker (Forward / Backward / Stop) inside an orange pill border.</summary>
    private View DirectionPicker(CodeBlock block)
    {
        var pinBdr = new Border { BackgroundColor = Color.FromArgb("#7A3800"), Padding = new Thickness(4, 0), StrokeThickness = 0 };
        pinBdr.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };
        var pk = new Picker { TextColor = Colors.White, BackgroundColor = Colors.Transparent, FontSize = BlkFont, HorizontalOptions = LayoutOptions.Fill };
        pk.Items.Add("Forward");
        pk.Items.Add("Backward");
        pk.Items.Add("Stop");
        pk.SelectedIndexChanged += (_, _) =>
        {
            // Any index other than 1 or 2 is stored as "Forward".
            block.MotorDirection = pk.SelectedIndex switch
            {
                1 => "Backward",
                2 => "Stop",
                _ => "Forward",
            };
            NotifyCodeModified();
        };
        // Maps the stored string back to an index; any value other than "Backward" or "Stop", null
        // included, shows as Forward.
        pk.SelectedIndex = block.MotorDirection switch { "Backward" => 1, "Stop" => 2, _ => 0 };
        pinBdr.Content = pk;
        return pinBdr;
    }

    // ══════════════════════════════════════════════════════
    // DIGITAL WRITE
    // ══════════════════════════════════════════════════════
    private View MakeDigitalWriteBlock(CodeBlock block)
    {
        var border = BlockShell("#161F2C", block);
        // Six columns; the state picker gets the star column, so it widens with the row, while the
        // pin picker keeps a fixed 82.
        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(82)),  // pin picker
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),     // state picker takes rest
                new ColumnDefinition(new GridLength(30)),
            },
            ColumnSpacing = 6
        };

        grid.Add(AccentBar("#58A6FF"), 0, 0);
        grid.Add(Lbl("💡 set digital pin"), 1, 0);
        // PinPicker gets a getter and a setter lambda rather than a field, so the same picker can
        // serve other pin fields.
        grid.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        grid.Add(Lbl("to"), 3, 0);
        grid.Add(StatePicker(block, b => b.SelectedState, (b, v) => b.SelectedState = v), 4, 0);
        grid.Add(DeleteBtn(block), 5, 0);

        border.Content = grid;
        return border;
    }

    // ══════════════════════════════════════════════════════
    // ANALOG WRITE (PWM) — value is Entry ↔ variable choice
    // ══════════════════════════════════════════════════════
    private View MakeAnalogWriteBlock(CodeBlock block)
    {
        var border = BlockShell("#0D1B2A", block);
        // PWM value is clamped to 0–255 by the setter, so an input of 256 is stored as 255.
        var (valueEntry, varBar, varSwitch) = ValueOrVarControls(
            block, block.PwmValue,
            v => block.PwmValue = Math.Clamp(v, 0, 255),
            "#0A2A4A");

        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(76)),  // pin
                new ColumnDefinition(GridLength.Auto),     // "value"
                new ColumnDefinition(new GridLength(72)),  // entry / var chip
                new ColumnDefinition(GridLength.Auto),     // "var" label
                new ColumnDefinition(GridLength.Auto),     // switch
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),  // delete
            },
            ColumnSpacing = 5
        };

        grid.Add(AccentBar("#58A6FF"), 0, 0);
        grid.Add(Lbl("📊 analogWrite", "#58A6FF", bold: true), 1, 0);
        // Uses PwmPinPicker instead of PinPicker but writes the same SelectedPin field that the
        // digital write block uses.
        grid.Add(PwmPinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        grid.Add(Lbl("value"), 3, 0);
        grid.Add(valueEntry, 4, 0);
        // The variable bar shares column 4 with the value entry.
        grid.Add(varBar, 4, 0);
        grid.Add(Lbl("var", "#BB86FC", false), 5, 0);
        grid.Add(varSwitch, 6, 0);
        // Column 7 is the empty star spacer, so the delete button goes in column 8.
        grid.Add(DeleteBtn(block), 8, 0);

        border.Content = grid;
        return border;
    }

    // ══════════════════════════════════════════════════════
    // SERVO WRITE — angle is Entry ↔ variable choice
    // ══════════════════════════════════════════════════════
    private View MakeServoWriteBlock(CodeBlock block)
    {
        var border = BlockShell("#0A1A1E", block);
        // Servo angle is clamped to 0–180 rather than 0–255, so 200 is stored as 180.
        var (angleEntry, varBar, varSwitch) = ValueOrVarControls(
            block, block.ServoAngle,
            v => block.ServoAngle = Math.Clamp(v, 0, 180),
            "#0D2A30");

        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(70)),  // pin
                new ColumnDefinition(GridLength.Auto),     // ".write("
                new ColumnDefinition(new GridLength(60)),  // entry / var chip
                new ColumnDefinition(GridLength.Auto),     // "°)"
                new ColumnDefinition(GridLength.Auto),     // "var" label
                new ColumnDefinition(GridLength.Auto),     // switch
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(30)),  // delete
            },
            ColumnSpacing = 5
        };

        grid.Add(AccentBar("#22D3EE"), 0, 0);
        grid.Add(Lbl("🎯 servo", "#22D3EE", bold: true), 1, 0);
        // Servo blocks keep their pin in ServoPin, not SelectedPin, though they use the same
        // PwmPinPicker.
        grid.Add(PwmPinPicker(block, b => b.ServoPin, (b, v) => b.ServoPin = v), 2, 0);
        grid.Add(Lbl(".write("), 3, 0);
        // Columns 3–5 read as ".write(" then the angle then "°)", and the angle entry and variable
        // bar share column 4.
        grid.Add(angleEntry, 4, 0);
        grid.Add(varBar, 4, 0);
        grid.Add(Lbl("°)"), 5, 0);
        grid.Add(Lbl("var", "#BB86FC", false), 6, 0);
        grid.Add(varSwitch, 7, 0);
        // Column 8 is the empty star spacer, leaving column 9 for delete.
        grid.Add(DeleteBtn(block), 9, 0);

        border.Content = grid;
        return border;
    }
}
