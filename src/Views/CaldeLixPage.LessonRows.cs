/*
 * Moves a chart border between its inline place in a result layout and a separate dock, using fade
 * and slide animations, and defines two bindable row models for lesson and example lists. Each row
 * raises PropertyChanged for its derived display properties when a backing flag changes, so bound
 * views refresh. Display colors are looked up by application resource key and fall back to gray.
 */
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Scenes;
using CylaRex.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CylaRex.Views;

public partial class CaldeLixPage : ContentPage
{
	/// <summary>
	/// When opening, the box is moved into the dock and animated in from 24 units above. When
	/// closing, it is animated out first and moved back into ThinkTreeResult only after both
	/// animations finish.
	/// </summary>
	private async Task DockTreeAsync(bool open)
	{
		Border box = ThinkTreeChartBox;
		try
		{
			// Stops any animation still running from an earlier call; the awaits of that earlier
			// call then report cancellation.
			box.CancelAnimations();
			if (open)
			{
				// If the box is already docked, only its visual state is reset, so it is never
				// added twice.
				if (box.Parent == ThinkTreeDock)
				{
					box.Opacity = 1.0;
					box.TranslationY = 0.0;
					return;
				}
				(box.Parent as Layout)?.Children.Remove(box);
				ThinkTreeDock.Children.Add(box);
				ThinkTreeDock.IsVisible = true;
				ThinkTrackTabs.IsVisible = false;
				box.Opacity = 0.0;
				box.TranslationY = -24.0;
				await Task.WhenAll(box.FadeTo(1.0, 220u), box.TranslateTo(0.0, 0.0, 220u, Easing.CubicOut));
				return;
			}
			if (box.Parent != ThinkTreeDock)
			{
				return;
			}
			bool[] cancelled = await Task.WhenAll(box.FadeTo(0.0, 200u), box.TranslateTo(0.0, -24.0, 200u, Easing.CubicIn));
			// A cancelled animation means a newer call has taken over the box, so it is left where
			// that call put it.
			if (cancelled[0] || cancelled[1])
			{
				return;
			}
			ThinkTreeDock.Children.Remove(box);
			ThinkTreeDock.IsVisible = false;
			ThinkTrackTabs.IsVisible = true;
			// The insert position is one before ThinkTreeLines' index: for example, lines at 3
			// puts the box at 2. If the lines are absent, IndexOf gives -1 and Math.Max clamps the
			// position to 0.
			int val = ThinkTreeResult.Children.IndexOf(ThinkTreeLines) - 1;
			ThinkTreeResult.Children.Insert(Math.Max(0, val), box);
			box.Opacity = 1.0;
			box.TranslationY = 0.0;
		}
		catch (Exception ex)
		{
			// After any failure the box is left fully visible and unshifted, wherever it currently
			// sits.
			CrashLogger.Write("CaldeLixPage.DockTreeAsync", ex);
			box.Opacity = 1.0;
			box.TranslationY = 0.0;
		}
	}
}

public sealed class AiLessonRow : INotifyPropertyChanged
{
	private bool _read;

	public int Index { get; }

	public AiLesson Lesson { get; }

	/// <summary>
	/// Shown one-based, so index 0 displays "1".
	/// </summary>
	public string Number => (Index + 1).ToString();

	public string Title => Lesson.Title;

	public string Code => Lesson.Code;

	public bool Read
	{
		get => _read;
		set
		{
			if (_read != value)
			{
				_read = value;
				// Only the derived glyph and color are announced, since those are what change on
				// screen.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StateGlyph"));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StateColor"));
			}
		}
	}

	public string StateGlyph => Read ? "\uF058" : "\uF053";

	public Color StateColor
	{
		get
		{
			// Yields gray if there is no application, the key is missing, or the value is not a
			// Color.
			if (!(Application.Current?.Resources.TryGetValue(Read ? "Copper" : "SilkscreenFaint", out object value) ?? false))
			{
				return Colors.Gray;
			}
			return value is Color result ? result : Colors.Gray;
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public AiLessonRow(int index, AiLesson lesson, bool read)
	{
		Index = index;
		Lesson = lesson;
		_read = read;
	}
}

public sealed class AiExampleRow : INotifyPropertyChanged
{
	private bool _wrong;

	private bool _current;

	public int Distance { get; }

	public bool Stop { get; }

	public string DistanceText => MistakesChartDrawable.Digits(Distance);

	public string Glyph => (!Stop) ? "\uF062" : "\uF256";

	public string ActionText => (!Stop) ? "امشي" : "اقف";

	public bool Wrong
	{
		get => _wrong;
		set
		{
			if (_wrong != value)
			{
				_wrong = value;
				Changed("ChipStroke");
			}
		}
	}

	public bool Current
	{
		get => _current;
		set
		{
			if (_current != value)
			{
				_current = value;
				Changed("ChipStroke");
				Changed("ChipBackground");
			}
		}
	}

	/// <summary>
	/// Current takes precedence over Wrong: TraceLive, then Copper, otherwise TraceLine.
	/// </summary>
	public Color ChipStroke => Token((!Current) ? ((!Wrong) ? "TraceLine" : "Copper") : "TraceLive");

	public Color ChipBackground => Token(Current ? "BoardRaised" : "BoardSurface");

	private static Color Token(string key)
	{
		object value;
		if (Application.Current?.Resources.TryGetValue(key, out value) ?? false)
		{
			Color color = value as Color;
			if (color != null)
			{
				return color;
			}
		}
		return Colors.Gray;
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public AiExampleRow(int distance, bool stop)
	{
		Distance = distance;
		Stop = stop;
	}

	private void Changed([CallerMemberName] string n = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
	}
}
