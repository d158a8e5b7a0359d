/*
 * Drives the circuit sandbox by wrapping one SimulationEngine, building a default board, red LED
 * and button, and turning the ordered code-block list into engine instructions when Run is
 * pressed. The engine's StateChanged event, Run, Stop, and button presses all end in
 * UpdateAllViewModels. That method re-raises the child view-models and rebuilds the pin list.
 * ButtonViewModel holds a back reference to this class, so each press or release re-propagates the
 * circuit through RefreshAfterButtonPress. Reset discards everything and rebuilds the same default
 * circuit.
 */
namespace CylaRex.ViewModels;

using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Models.Components;

/// <summary>
/// Simulation View-Model — central state for the educational circuit
/// sandbox. Owns the simulation engine, the LED / Button / Arduino
/// view-models, the code-block stack and the user-facing command surface
/// (Run, Stop, Reset, AddLed, AddButton, AddCodeBlock, RemoveCodeBlock).
/// </summary>
public class SimulationViewModel : BaseViewModel
{
    private readonly SimulationEngine _engine;
    private bool _isRunning;
    private string _statusMessage = "Ready";
    private string _statusColor = "#4CAF50";
    private bool _hasErrors;
    private string _errorsText = string.Empty;
    private LedViewModel? _ledViewModel;
    private ButtonViewModel? _buttonViewModel;
    private ArduinoViewModel? _arduinoViewModel;
    /// <summary>
    /// The WhenRun block acts as a header that is never turned into an instruction and cannot be
    /// removed. Every other block runs in ascending Order.
    /// </summary>
    private ObservableList<CodeBlock> _codeBlocks = new();
    private ObservableList<PinStateDisplay> _pinStates = new();
    private CodeBlock? _selectedWhenRunBlock;

    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            // RunCommand and StopCommand read IsRunning in their can-execute checks, so both are
            // re-queried on every change. The null checks cover the period before the constructor
            // assigns them.
            SetProperty(ref _isRunning, value);
            RunCommand?.RaiseCanExecuteChanged();
            StopCommand?.RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string StatusColor
    {
        get => _statusColor;
        set => SetProperty(ref _statusColor, value);
    }

    public bool HasErrors
    {
        get => _hasErrors;
        set => SetProperty(ref _hasErrors, value);
    }

    public string ErrorsText
    {
        get => _errorsText;
        set => SetProperty(ref _errorsText, value);
    }

    public LedViewModel? LedVM
    {
        get => _ledViewModel;
        set => SetProperty(ref _ledViewModel, value);
    }

    public ButtonViewModel? ButtonVM
    {
        get => _buttonViewModel;
        set => SetProperty(ref _buttonViewModel, value);
    }

    public ArduinoViewModel? ArduinoVM
    {
        get => _arduinoViewModel;
        set => SetProperty(ref _arduinoViewModel, value);
    }

    public ObservableList<CodeBlock> CodeBlocks => _codeBlocks;
    public ObservableList<PinStateDisplay> PinStates => _pinStates;

    public RelayCommand RunCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand AddLedCommand { get; }
    public RelayCommand AddButtonCommand { get; }
    public RelayCommand<CodeBlockType> AddCodeBlockCommand { get; }
    public RelayCommand<string> RemoveCodeBlockCommand { get; }

    public SimulationViewModel()
    {
        _engine = new SimulationEngine();
        _engine.StateChanged   += OnEngineStateChanged;
        _engine.ErrorsDetected += OnErrorsDetected;

        // Run is enabled only while stopped, and Stop only while running.
        RunCommand           = new RelayCommand(OnRun, () => !IsRunning);
        StopCommand          = new RelayCommand(OnStop, () => IsRunning);
        ResetCommand         = new RelayCommand(OnReset);
        AddLedCommand        = new RelayCommand(OnAddLed);
        AddButtonCommand     = new RelayCommand(OnAddButton);
        AddCodeBlockCommand  = new RelayCommand<CodeBlockType>(OnAddCodeBlock);
        RemoveCodeBlockCommand = new RelayCommand<string>(OnRemoveCodeBlock);

        InitializeDefaultCircuit();
    }

    private void InitializeDefaultCircuit()
    {
        var arduino = _engine.AddArduino(false);
        ArduinoVM = new ArduinoViewModel(arduino);

        var led = _engine.AddLed(LedColor.Red, 420, 80);
        LedVM = new LedViewModel(led);

        var btn = _engine.AddButton(420, 260);
        // The button view-model receives the engine and this instance so that a press can call
        // back into RefreshAfterButtonPress.
        ButtonVM = new ButtonViewModel(btn, _engine, this);

        // Connect: Arduino D13 → LED Anode, GND → LED Cathode
        var d13 = arduino.Pins.First(p => p.Name == "D13");
        // The First lookups for D13 and D2 throw if the board has no pin with that name. A single
        // GND pin feeds both the LED cathode and the button's second pin.
        var gnd = arduino.GND;
        _engine.Connect(d13, led.Anode,   "#FF4444");
        _engine.Connect(gnd, led.Cathode, "#000000");

        // Button D2
        var d2 = arduino.Pins.First(p => p.Name == "D2");
        _engine.Connect(d2, btn.Pin1, "#4444FF");
        _engine.Connect(gnd, btn.Pin2, "#000000");

        // Default code blocks
        _codeBlocks.Add(new CodeBlock { BlockType = CodeBlockType.WhenRun, Order = 0 });
        // The default program drives D13 high, and D13 is wired to the LED anode above.
        _codeBlocks.Add(new CodeBlock
        {
            BlockType     = CodeBlockType.DigitalWrite,
            SelectedPin   = "D13",
            SelectedState = PinState.High,
            Order         = 1,
        });

        UpdatePinStatesDisplay();
        StatusMessage = "Circuit ready. Press RUN!";
    }

    private void OnRun()
    {
        // When execution fails, IsRunning keeps its previous value and the message goes into both
        // the status line and the error text. Child views are refreshed in either case.
        var instructions = GetInstructionsFromBlocks();
        var result = _engine.ExecuteCode(instructions);
        if (result.IsSuccess)
        {
            IsRunning    = true;
            StatusMessage = "Simulation running ▶";
            StatusColor   = "#4CAF50";
            // On success only the error flag is cleared. ErrorsText keeps whatever text it held
            // before.
            HasErrors     = false;
        }
        else
        {
            // A null error message shows "Error" in the status line but leaves the error text
            // empty.
            StatusMessage = result.ErrorMessage ?? "Error";
            StatusColor   = "#FF4444";
            HasErrors     = true;
            ErrorsText    = result.ErrorMessage ?? "";
        }

        UpdateAllViewModels();
    }

    private void OnStop()
    {
        _engine.Stop();
        IsRunning     = false;
        StatusMessage = "Simulation stopped ■";
        StatusColor   = "#FF9800";
        UpdateAllViewModels();
    }

    private void OnReset()
    {
        // The child view-models are set to null before the rebuild, so bindings see the old
        // objects dropped and then new ones created by InitializeDefaultCircuit.
        _engine.Reset();
        IsRunning     = false;
        _codeBlocks.Clear();
        _pinStates.Clear();
        LedVM    = null;
        ButtonVM = null;
        ArduinoVM = null;
        StatusMessage = "Reset. Ready.";
        StatusColor   = "#4CAF50";
        HasErrors     = false;
        InitializeDefaultCircuit();
    }

    private void OnAddLed()
    {
        StatusMessage = "LED added to palette";
    }

    private void OnAddButton()
    {
        StatusMessage = "Button added to palette";
    }

    private void OnAddCodeBlock(CodeBlockType type)
    {
        // Order equals the current count, so a new block sorts last. Example: with two blocks the
        // new one gets Order 2. Every block type starts with D13 and High.
        var block = new CodeBlock
        {
            BlockType     = type,
            SelectedPin   = "D13",
            SelectedState = PinState.High,
            Order         = _codeBlocks.Count,
        };
        _codeBlocks.Add(block);
    }

    private void OnRemoveCodeBlock(string? id)
    {
        // An unknown or null id matches nothing and nothing is removed. The WhenRun block is kept
        // even when its id matches.
        var block = _codeBlocks.FirstOrDefault(b => b.Id == id);
        if (block != null && block.BlockType != CodeBlockType.WhenRun)
            _codeBlocks.Remove(block);
    }

    private void OnEngineStateChanged(object? sender, SimulationStateChangedEventArgs e)
    {
        UpdateAllViewModels();
    }

    private void OnErrorsDetected(object? sender, List<SimulationError> errors)
    {
        HasErrors  = true;
        // Each error becomes its own line prefixed with a warning sign. StatusMessage is left
        // unchanged.
        ErrorsText = string.Join("\n", errors.Select(e => $"⚠ {e.Message}"));
    }

    private List<CodeInstruction> GetInstructionsFromBlocks()
    {
        // Blocks whose ToInstruction returns null are dropped. Cast then turns the nullable
        // sequence into the list type ExecuteCode takes. Because LINQ OrderBy is stable, blocks
        // with equal Order keep their list position.
        return _codeBlocks
            .Where(b => b.BlockType != CodeBlockType.WhenRun)
            .OrderBy(b => b.Order)
            .Select(b => b.ToInstruction())
            .Where(i => i != null)
            .Cast<CodeInstruction>()
            .ToList();
    }

    private void UpdateAllViewModels()
    {
        LedVM?.Refresh();
        ButtonVM?.Refresh();
        ArduinoVM?.Refresh();
        UpdatePinStatesDisplay();
    }

    private void UpdatePinStatesDisplay()
    {
        // Until the engine has an Arduino the pin list is left as it is.
        if (_engine.Arduino == null) return;
        // The list is cleared and refilled on every refresh, showing only D13, D2, D3 and D4 in
        // that order. A name the board lacks is skipped.
        _pinStates.Clear();
        var pinNames = new[] { "D13", "D2", "D3", "D4" };
        foreach (var pinName in pinNames)
        {
            var pin = _engine.Arduino.Pins.FirstOrDefault(p => p.Name == pinName);
            if (pin != null)
                _pinStates.Add(new PinStateDisplay
                {
                    PinName = pinName,
                    State   = pin.State,
                    IsHigh  = pin.State == PinState.High,
                });
        }
    }

    public void RefreshAfterButtonPress()
    {
        // Signals are propagated through the connections before the components update, and only
        // then are the views refreshed.
        _engine.PropagateAll();
        _engine.UpdateAll();
        UpdateAllViewModels();
    }
}

/// <summary>
/// LED component view-model — exposes on/off + colour properties for binding.
/// </summary>
public class LedViewModel : BaseViewModel
{
    private readonly CylaRex.Models.Components.Led _led;

    public LedViewModel(CylaRex.Models.Components.Led led)
    {
        _led = led;
    }

    public bool IsOn => _led.IsOn;
    public string ColorHex => _led.ColorHex;
    public string GlowColor => _led.GlowColor;
    public LedColor Color => _led.Color;

    /// <summary>
    /// Only IsOn and ColorHex are re-raised, so bindings to GlowColor or Color do not refresh here.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(ColorHex));
    }
}

/// <summary>
/// Push-button view-model — drives the Press / Release commands and
/// re-propagates after each click so connected LEDs update immediately.
/// </summary>
public class ButtonViewModel : BaseViewModel
{
    private readonly CylaRex.Models.Components.Button _button;
    private readonly SimulationEngine _engine;
    private readonly SimulationViewModel _parent;
    private bool _isPressed;

    public bool IsPressed
    {
        get => _isPressed;
        private set => SetProperty(ref _isPressed, value);
    }

    public RelayCommand PressCommand { get; }
    public RelayCommand ReleaseCommand { get; }

    public ButtonViewModel(CylaRex.Models.Components.Button button, SimulationEngine engine, SimulationViewModel parent)
    {
        _button = button;
        _engine = engine;
        _parent = parent;
        PressCommand   = new RelayCommand(OnPress);
        ReleaseCommand = new RelayCommand(OnRelease);
    }

    private void OnPress()
    {
        // The local flag is set before the model is pressed. The parent's refresh then
        // re-propagates so the wired LED reacts at once.
        IsPressed = true;
        _button.Press();
        _parent.RefreshAfterButtonPress();
    }

    private void OnRelease()
    {
        IsPressed = false;
        _button.Release();
        _parent.RefreshAfterButtonPress();
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(IsPressed));
    }
}

/// <summary>
/// Arduino board view-model — exposes the model's pin-state dictionary.
/// </summary>
public class ArduinoViewModel : BaseViewModel
{
    private readonly CylaRex.Models.Components.ArduinoUno _arduino;

    /// <summary>
    /// This is the model's own dictionary, and its changes raise no notifications. Refresh
    /// therefore raises the whole property to make bindings re-read it.
    /// </summary>
    public Dictionary<string, PinState> PinStates => _arduino.PinStates;

    public ArduinoViewModel(CylaRex.Models.Components.ArduinoUno arduino)
    {
        _arduino = arduino;
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(PinStates));
    }
}

/// <summary>
/// Snapshot of a pin's current digital state for the pin status list.
/// <c>StateText</c>, <c>StateColor</c> and <c>PinBadgeColor</c> are computed
/// from <see cref="State"/> and <see cref="IsHigh"/>.
/// </summary>
public class PinStateDisplay : BaseViewModel
{
    /// <summary>
    /// These are plain auto-properties with no notifications. The pin list replaces whole entries
    /// instead of updating them.
    /// </summary>
    public string PinName { get; set; } = string.Empty;
    public PinState State { get; set; }
    public bool IsHigh { get; set; }
    /// <summary>
    /// This is the enum name in upper case, for example High gives "HIGH".
    /// </summary>
    public string StateText => State.ToString().ToUpper();
    /// <summary>
    /// Both colours follow IsHigh, not State. UpdatePinStatesDisplay sets IsHigh from State so the
    /// two agree.
    /// </summary>
    public string StateColor => IsHigh ? "#FF4444" : "#888888";
    public string PinBadgeColor => IsHigh ? "#FF4444" : "#444466";
}

/// <summary>
/// Observable collection used for the simulation's bound lists.
/// </summary>
public class ObservableList<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
}
