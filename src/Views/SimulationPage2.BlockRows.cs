using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Security.Cryptography;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    private void RebuildCodeUI()
    {
        if (_useBlockly)
        {
            PushBlocksToBlockly();
            return;
        }
        if (_blocklyShown)
            ApplyEditorChoice();

        NormalizeBlockOrder(_blocks);
        _shellBorders.Clear();
        _varPickerRefills.Clear();
        _selectBorders.Clear();
        _childContainerViews.Clear();
        _wrapperViews.Clear();
        _summaryLabels.Clear();

        DynamicBlocks.BatchBegin();
        DynamicBlocks.Children.Clear();
        foreach (var block in _blocks.Where(b => b.BlockType != CodeBlockType.WhenRun).OrderBy(b => b.Order))
            DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(block), block));
        DynamicBlocks.BatchCommit();
    }

    private void RebuildAndNotify()
    {
        RebuildCodeUI();
        NotifyCodeModified();
    }

    private void AppendBlockToUI(CodeBlock block)
    {
        if (block.BlockType == CodeBlockType.WhenRun)
            return;
        if (_useBlockly)
        {
            PushBlocksToBlockly();
            return;
        }
        DynamicBlocks.Children.Add(WrapWithDragDrop(MakeBlockRow(block), block));
    }

    private bool TryInsertBlockRowAt(List<CodeBlock> list, CodeBlock block, int index)
    {
        if (_useBlockly)
            return false;
        if (index < 0 || index >= list.Count)
            return false;

        Layout? host = ReferenceEquals(list, _blocks) ? DynamicBlocks : _childContainerViews.GetValueOrDefault(list);
        if (host == null)
            return false;

        for (int i = index + 1; i < list.Count; i++)
        {
            if (list[i].Id != null && _wrapperViews.TryGetValue(list[i].Id, out var nextView))
            {
                int at = host.Children.IndexOf(nextView);
                if (at < 0)
                    return false;
                host.Children.Insert(at, WrapWithDragDrop(MakeBlockRow(block), block));
                return true;
            }
        }

        var row = WrapWithDragDrop(MakeBlockRow(block), block);
        if (ReferenceEquals(list, _blocks))
            host.Children.Add(row);
        else
            host.Children.Insert(Math.Max(0, host.Children.Count - 1), row);
        return true;
    }

    private static bool IsContainerType(CodeBlockType t) =>
        t is CodeBlockType.If or CodeBlockType.Forever or CodeBlockType.While or CodeBlockType.For or CodeBlockType.DefineFunction;

    private View MakeBlockRow(CodeBlock block) => MakeFullBlockRow(block);

    private View MakeFullBlockRow(CodeBlock block) => block.BlockType switch
    {
        CodeBlockType.DigitalWrite     => MakeDigitalWriteBlock(block),
        CodeBlockType.Delay            => MakeDelayBlock(block),
        CodeBlockType.Forever          => MakeContainerBlock(block, "🔄 forever", "#A371F7", "#1F162E"),
        CodeBlockType.If               => MakeIfBlock(block),
        CodeBlockType.While            => MakeConditionalBlock(block, "🔁 while", "#3FB950", "#122418"),
        CodeBlockType.For              => MakeForBlock(block),
        CodeBlockType.AnalogWrite      => MakeAnalogWriteBlock(block),
        CodeBlockType.RgbWrite         => MakeRgbWriteBlock(block),
        CodeBlockType.MapValue         => MakeMapBlock(block),
        CodeBlockType.MotorInit        => MakeMotorInitBlock(block),
        CodeBlockType.MotorControl     => MakeMotorControlBlock(block),
        CodeBlockType.ServoWrite       => MakeServoWriteBlock(block),
        CodeBlockType.SerialBegin      => MakeSerialBeginBlock(block),
        CodeBlockType.SerialPrint      => MakeSerialPrintBlock(block, false),
        CodeBlockType.SerialPrintln    => MakeSerialPrintBlock(block, true),
        CodeBlockType.SerialRead       => MakeSerialReadBlock(block),
        CodeBlockType.BluetoothBegin   => MakeBluetoothBeginBlock(block),
        CodeBlockType.BluetoothPrint   => MakeBluetoothPrintBlock(block, false),
        CodeBlockType.BluetoothPrintln => MakeBluetoothPrintBlock(block, true),
        CodeBlockType.BluetoothRead    => MakeBluetoothReadBlock(block),
        CodeBlockType.UltrasonicRead   => MakeUltrasonicReadBlock(block),
        CodeBlockType.SetVariable      => MakeSetVariableBlock(block),
        CodeBlockType.AnalogRead       => MakeAnalogReadBlock(block),
        CodeBlockType.ChangeVariable   => MakeChangeVariableBlock(block),
        CodeBlockType.DefineFunction   => MakeDefineFunctionBlock(block),
        CodeBlockType.CallFunction     => MakeCallFunctionBlock(block),
        CodeBlockType.LcdPrint         => MakeLcdPrintBlock(block),
        CodeBlockType.LcdClear         => MakeLcdClearBlock(block),
        CodeBlockType.LcdBacklight     => MakeLcdBacklightBlock(block),
        CodeBlockType.LcdSetFont       => MakeLcdSetFontBlock(block),
        CodeBlockType.LcdSetCursor     => MakeLcdSetCursorBlock(block),
        CodeBlockType.PinMode          => MakePinModeBlock(block),
        CodeBlockType.WifiStart        => Lbl("📶 WiFi «" + block.WifiName + "»"),
        CodeBlockType.MatrixDraw or CodeBlockType.MatrixDot or CodeBlockType.MatrixText
            or CodeBlockType.MatrixClear or CodeBlockType.MatrixBrightness or CodeBlockType.MatrixInit
                                       => Lbl("🟥 " + block.DisplayText),
        CodeBlockType.WebControl       => Lbl($"📱 {block.WebKind} «{block.WebName}»"),
        CodeBlockType.WebShow          => Lbl("📱 show «" + block.WebName + "» = " + block.WebSource),
        _                              => Lbl("unknown block"),
    };

    private View MakeSummaryRow(CodeBlock block)
    {
        var (icon, text, accent) = SummaryFor(block);

        var shell = new Border
        {
            Padding = new Microsoft.Maui.Thickness(6, 3),
            StrokeThickness = 0,
            BackgroundColor = Color.FromArgb("#121A26"),
        };
        shell.StrokeShape = new RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(7) };
        _shellBorders[block.Id] = shell;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new Microsoft.Maui.GridLength(3)),
                new ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new ColumnDefinition(new Microsoft.Maui.GridLength(22)),
            },
            ColumnSpacing = 6,
        };

        var bar = new BoxView
        {
            Color = Color.FromArgb(accent),
            CornerRadius = new Microsoft.Maui.CornerRadius(1.5),
            WidthRequest = 3,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Center,
        };
        grid.Add(bar, 0, 0);

        var summary = new Label
        {
            Text = icon + " " + text,
            TextColor = Colors.White,
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        _summaryLabels[block.Id] = summary;
        grid.Add(summary, 1, 0);

        var delete = DeleteBtn(block);
        delete.WidthRequest = 22;
        delete.HeightRequest = 22;
        delete.FontSize = 9;
        grid.Add(delete, 2, 0);

        shell.Content = grid;

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            SelectId(block.Id);
            ShowBlockEditor(block);
        };
        shell.GestureRecognizers.Add(tap);
        AttachContextMenu(shell, block.Id);
        return shell;
    }

    private void ShowBlockEditor(CodeBlock block)
    {
        _editingBlock = block;
        _shellBorders.TryGetValue(block.Id, out var summaryShell);
        BlockEditHost.Content = MakeFullBlockRow(block);
        if (summaryShell != null)
            _shellBorders[block.Id] = summaryShell;
        BlockEditOverlay.IsVisible = true;
    }

    private void OnBlockEditDone(object sender, EventArgs e)
    {
        BlockEditOverlay.IsVisible = false;
        BlockEditHost.Content = null;
        if (_editingBlock != null && _summaryLabels.TryGetValue(_editingBlock.Id, out var summary))
        {
            var (icon, text, _) = SummaryFor(_editingBlock);
            summary.Text = icon + " " + text;
        }
        _editingBlock = null;
    }

    private static (string Icon, string Text, string Accent) SummaryFor(CodeBlock b)
    {
        string ValOrVar(int literal) =>
            b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName)
                ? "(" + b.ValueVariableName + ")"
                : literal.ToString();

        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
                return ("💡", b.SelectedPin + " ← " + (b.SelectedState == PinState.High ? "HIGH" : "LOW"), "#58A6FF");
            case CodeBlockType.Delay:
                return ("⏱", "انتظر " + ValOrVar(b.DelayMs) + " ms", "#E3B341");
            case CodeBlockType.AnalogWrite:
                return ("📶", b.SelectedPin + " ← " + ValOrVar(b.PwmValue), "#1F6FEB");
            case CodeBlockType.RgbWrite:
                return ("🎨", $"RGB ({b.RgbRedValue}،{b.RgbGreenValue}،{b.RgbBlueValue})", "#EC407A");
            case CodeBlockType.MapValue:
                return ("🔁", "map " + b.MapSourcePin + " → " + b.MapTargetPin, "#26C6DA");
            case CodeBlockType.MotorInit:
                return ("🔧", $"محرك {b.MotorName}: {b.MotorEnaPin}/{b.MotorIn1Pin}/{b.MotorIn2Pin}", "#FF7043");
            case CodeBlockType.MotorControl:
            {
                string direction = b.MotorDirection switch
                {
                    "Forward"  => "أمام",
                    "Backward" => "خلف",
                    _          => "وقف",
                };
                return ("🛞", $"{b.MotorName} {direction} · سرعة {ValOrVar(b.MotorSpeed)}", "#FF7043");
            }
            case CodeBlockType.ServoWrite:
                return ("💪", b.ServoPin + " ← " + ValOrVar(b.ServoAngle) + "°", "#1F7FB3");
            case CodeBlockType.SerialBegin:
                return ("📡", $"Serial {b.SerialBaud}", "#8B949E");
            case CodeBlockType.SerialPrint:
            case CodeBlockType.SerialPrintln:
                return ("📡", b.SerialPrintPin && b.SerialPin != null ? "اطبع قراءة " + b.SerialPin : "اطبع \"" + b.SerialMessage + "\"", "#8B949E");
            case CodeBlockType.SerialRead:
                return ("📡", "قراءة Serial", "#8B949E");
            case CodeBlockType.BluetoothBegin:
                return ("📶", b.BtTxPin == null ? "بلوتوث (داخلي)" : $"بلوتوث {b.BtBaud} · TX:{b.BtTxPin} RX:{b.BtRxPin}", "#5B9BFF");
            case CodeBlockType.BluetoothPrint:
            case CodeBlockType.BluetoothPrintln:
                return ("📶", b.SerialPrintPin && b.SerialPin != null ? "بلوتوث: اطبع قراءة " + b.SerialPin : "بلوتوث: اطبع \"" + b.SerialMessage + "\"", "#5B9BFF");
            case CodeBlockType.BluetoothRead:
                return ("📶", "قراءة بلوتوث", "#5B9BFF");
            case CodeBlockType.UltrasonicRead:
                return ("📏", "قياس مسافة " + b.UltrasonicTrigPin + "/" + b.UltrasonicEchoPin, "#5EE8FF");
            case CodeBlockType.AnalogRead:
                return ("📶", "قراءة تناظرية", "#1F6FEB");
            case CodeBlockType.SetVariable:
                return ("📦", b.VariableFromPin ? b.VariableName + " = قراءة " + b.VariableSourcePin : $"{b.VariableName} = {b.VariableValue}", "#BB86FC");
            case CodeBlockType.ChangeVariable:
                return ("📦", $"{b.VariableName} {(b.VariableValue >= 0 ? "+" : "−")}= {Math.Abs(b.VariableValue)}", "#BB86FC");
            case CodeBlockType.CallFunction:
                return ("▶", b.FunctionName + "()", "#3FB950");
            case CodeBlockType.LcdPrint:
                return ("📺", b.LcdPrintVar && !string.IsNullOrEmpty(b.LcdVarName) ? "اعرض (" + b.LcdVarName + ")" : "اعرض \"" + b.LcdText + "\"", "#1E7A3E");
            case CodeBlockType.LcdClear:
                return ("📺", "مسح الشاشة", "#1E7A3E");
            case CodeBlockType.LcdBacklight:
                return ("📺", b.LcdBacklightOn ? "إضاءة الشاشة ON" : "إضاءة الشاشة OFF", "#1E7A3E");
            case CodeBlockType.LcdSetCursor:
                return ("📺", $"مؤشر ({b.LcdCol}،{b.LcdRow})", "#1E7A3E");
            case CodeBlockType.LcdSetFont:
                return ("📺", "خط الشاشة", "#1E7A3E");
            case CodeBlockType.PinMode:
                return ("🔘", b.SelectedPin + " ← " + (b.InputMode == CylaRex.Models.PinMode.InputPullup ? "INPUT_PULLUP" : "INPUT"), "#3FB950");
            case CodeBlockType.WifiStart:
                return ("📶", "واي فاي «" + b.WifiName + "»", "#3BA3A3");
            case CodeBlockType.MatrixInit:
                return ("🟥", $"المصفوفة: DIN {b.MatrixDinPin} · CS {b.MatrixCsPin} · CLK {b.MatrixClkPin}", "#D9534F");
            case CodeBlockType.MatrixDraw:
                return ("🟥", "ارسم على المصفوفة", "#D9534F");
            case CodeBlockType.MatrixText:
                return ("🟥", "اكتب على المصفوفة «" + b.MatrixText + "»", "#D9534F");
            case CodeBlockType.MatrixDot:
                return ("🟥", $"نقطة ({b.MatrixX},{b.MatrixY})", "#D9534F");
            case CodeBlockType.MatrixClear:
                return ("🟥", "امسح المصفوفة", "#D9534F");
            case CodeBlockType.MatrixBrightness:
                return ("🟥", $"سطوع المصفوفة {b.MatrixBrightness}", "#D9534F");
            case CodeBlockType.WebControl:
            {
                string kind = b.WebKind switch
                {
                    WebControlKind.Button => "زرار",
                    WebControlKind.Slider => "شريط",
                    _                     => "مفتاح",
                };
                return ("📱", kind + " «" + b.WebName + "»", "#3BA3A3");
            }
            case CodeBlockType.WebShow:
                return ("📱", "اعرض «" + b.WebName + "»", "#3BA3A3");
            default:
                return ("🧩", b.BlockType.ToString(), "#8B949E");
        }
    }

    private View MakeDigitalWriteBlock(CodeBlock block)
    {
        var shell = BlockShell("#161F2C", block);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new Microsoft.Maui.GridLength(4)),
                new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                new ColumnDefinition(new Microsoft.Maui.GridLength(82)),
                new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                new ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new ColumnDefinition(new Microsoft.Maui.GridLength(30)),
            },
            ColumnSpacing = 6,
        };

        grid.Add(AccentBar("#58A6FF"), 0, 0);
        grid.Add(Lbl("💡 set digital pin"), 1, 0);
        grid.Add(PinPicker(block, b => b.SelectedPin, (b, v) => b.SelectedPin = v), 2, 0);
        grid.Add(Lbl("to"), 3, 0);
        grid.Add(StatePicker(block, b => b.SelectedState, (b, v) => b.SelectedState = v), 4, 0);
        grid.Add(DeleteBtn(block), 5, 0);

        shell.Content = grid;
        return shell;
    }
}
