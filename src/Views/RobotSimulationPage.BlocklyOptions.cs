/*
 * Builds the JSON options object handed to the Blockly editor. It combines digital, analog, sensor
 * and line pin names into picker lists, and adds the current sound and theme flags.
 */
using System.Text.Json.Nodes;
using CylaRex.Helpers;
using CylaRex.Models.Components;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class RobotSimulationPage
{
    // Options for the Blockly editor: the robot's block catalogue and the pins its pickers offer.
    private JsonObject BlocklyOptions()
    {
        // Each string becomes a JSON string node through the implicit JsonNode conversion.
        static JsonArray Plain(IEnumerable<string> items) =>
            new JsonArray(items.Select(p => (JsonNode)p).ToArray());
        var us = UsSensorOptions();
        var digital = ArduinoUno.DigitalPinNames;
        // The analog input list depends on _config.Nano, so "analogIn", "readable", "cond" and
        // "serialVals" all follow it.
        var analog = ArduinoUno.AnalogPinsFor(_config.Nano);
        // "cond" is "readable" plus "SERIAL". "serialVals" leaves out the ultrasonic sensor keys.
        return new JsonObject
        {
            ["toolbox"] = Plain(RobotBlockTypes),
            ["digital"] = Plain(digital),
            ["pwm"] = Plain(ArduinoUno.PwmPinNames),
            ["outPins"] = Plain(digital.Concat(ArduinoUno.AnalogPinNames)),
            ["analogIn"] = Plain(analog),
            ["readable"] = Plain(digital.Concat(analog).Concat(us.Keys).Append("ULTRASONIC").Concat(LinePins)),
            ["cond"] = Plain(digital.Concat(analog).Concat(us.Keys).Append("SERIAL").Append("ULTRASONIC").Concat(LinePins)),
            ["serialVals"] = Plain(digital.Concat(analog).Concat(LinePins).Append("ULTRASONIC")),
            ["lineSides"] = Plain(SimulationPage2.LineSideLabels),
            ["sound"] = !SoundService.Muted,
            ["light"] = AppThemes.IsLight,
            ["analogMax"] = 1023,
        };
    }
}
