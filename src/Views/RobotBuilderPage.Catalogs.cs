/*
 * Fixed lookup tables for the robot builder page: hex and Arabic-name color swatches for chassis
 * and wheels, body shape choices, and palette entries pairing a part type with a glyph, label and
 * badge.
 */
namespace CylaRex.Views;

public partial class RobotBuilderPage : ContentPage
{
	static readonly (string Hex, string Name)[] ChassisColors =
	{
		("#2A3A5A","أزرق"),("#5A2A2A","أحمر"),("#2A5A2A","أخضر"),("#5A4A2A","ذهبي"),
		("#4A2A5A","بنفسجي"),("#2A5A5A","سماوي"),("#5A5A5A","رمادي"),("#1A1A1A","أسود"),
		("#5A3A1A","برتقالي"),("#F0F0F0","أبيض"),
	};

	static readonly (string Hex, string Name)[] WheelColors =
	{
		("#2A2A2A","أسود"),("#444444","رمادي"),("#5A2A1A","بني"),
		("#1A3A5A","أزرق"),("#5A1A1A","أحمر"),("#F0F0F0","أبيض"),
	};

	static readonly (string Id, string Icon, string Name)[] ShapeOptions =
	{
		("car","🚗","عربية"),("tank","🛡","تانك"),("round","⚽","دائري"),
	};

	/// <summary>
	/// The last entry, Delete, is a removal action kept in the same table as the real parts.
	/// </summary>
	static readonly (string PartType, string Icon, string Label, string Badge)[] PaletteParts =
	{
		("DcMotor","\uf013","محرك","MOTOR"),
		("ArduinoL298N","\uf2db","أردوينو","UNO"),
		("CasterWheel","\uf192","عجلة","CASTER"),
		("IR","\uf06e","IR","IR"),
		("Ultrasonic","\uf83e","مسافة","SONIC"),
		("QTR8","\uf7a4","QTR-8","QTR-8"),
		("Delete","\uf1f8","إزالة","REMOVE"),
	};
}
