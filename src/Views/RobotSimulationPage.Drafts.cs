/*
 * Decides whether a block list holds more than empty setup or forever containers and builds a
 * draft's change signature by serializing its blocks and appending its sorted extra names. It also
 * parks the code drawer off-screen before it is opened, and nested types hold practice-run
 * counters and a room's draft.
 */
using System.Text.Json;
using Microsoft.Maui.Dispatching;
using CylaRex.Engine;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
	// ─── Block catalogue ──────────────────────────────────────────

	private static readonly string[] RobotBlockTypes =
	{
		"ard_robot_motor", "ard_servo", "ard_digital_write", "ard_analog_write", "ard_map",
		"ard_forever", "ard_for", "ard_while", "ard_if", "ard_delay", "ard_ultrasonic",
		"ard_serial_begin", "ard_serial_print", "ard_serial_println", "ard_serial_read",
		"ard_set_var", "ard_change_var", "ard_array_create", "ard_array_set", "ard_array_get",
		"ard_func_def", "ard_func_call"
	};

	private static readonly string[] _opLabels = { "==", "!=", ">", "<", ">=", "<=" };

	/// <summary>
	/// These are parallel to _opLabels: the label at index i names the operator at index i, so both
	/// arrays must keep the same order and length.
	/// </summary>
	private static readonly ConditionOperator[] _opValues =
	{
		ConditionOperator.Equal, ConditionOperator.NotEqual, ConditionOperator.Greater,
		ConditionOperator.Less, ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual
	};

	/// <summary>
	/// True when the list holds anything beyond empty setup/forever
	/// containers.
	/// </summary>
	internal static bool HasMeaningfulBlocks(IEnumerable<CodeBlock> list) =>
		list.Any(b =>
		{
			// For example, a Setup with no children yields false, a Forever with one child yields
			// true, and any other block yields true even when empty; null Children counts as zero.
			bool container = b.BlockType == CodeBlockType.WhenRun || b.BlockType == CodeBlockType.Forever;
			return !container || (b.Children?.Count ?? 0) > 0;
		});

	/// <summary>
	/// Change signature of a draft: the serialized blocks followed by
	/// the sorted extra names.
	/// </summary>
	internal static string DraftSignature(IEnumerable<CodeBlock> blocks, IEnumerable<string> elseAdded)
		=> JsonSerializer.Serialize(blocks) + string.Join(",", elseAdded.OrderBy(x => x));

	// ─── Code drawer ──────────────────────────────────────────────

	/// <summary>
	/// Makes the closed drawer visible but parked off-screen, so a later
	/// open only has to slide it in.
	/// </summary>
	private void PrimeCodeDrawer()
	{
		// This returns early when the drawer is open or already shown, so its position is never
		// reset, or when no handler is attached yet.
		if (_codePanelOpen || CodeDrawer.IsVisible || Handler == null) return;
		// The offset is set before IsVisible, so the drawer appears already parked outside the
		// view.
		CodeDrawer.TranslationX = DrawerWidth;
		CodeDrawer.IsVisible = true;
	}

	// ─── Practice run state ───────────────────────────────────────

	private sealed class PracticeRun
	{
		public required string Code;
		public required string Squad;
		public required string TeamName;
		public required string MyName;
		public required string RoomName;
		public long Seed;
		public int Tries;
		public StadiumMaze? Pending;
		public IDispatcherTimer? Poll;
		public bool Polling;
		public int Runs;
		public int PendingRuns;
		public int Ticks;
		public long First;
		public bool ActLoaded;
		/// <summary>
		/// With an initial and maximum count of one, only one holder can enter at a time.
		/// </summary>
		public readonly SemaphoreSlim ActLock = new(1, 1);
	}

	private sealed class RoomDraft
	{
		public List<CodeBlock> Blocks { get; set; } = new();
		public List<string> ElseAdded { get; set; } = new();
	}

	private enum RunVisual
	{
		Idle = 0,
		Running = 1,
		Continue = 2,
	}
}
