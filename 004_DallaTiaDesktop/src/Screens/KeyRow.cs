using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DallaTia.Models;

namespace DallaTia.Desktop.Screens;

/// <summary>The Key row of a dialog: a slider for the key change from -12 to +12, with the current change shown beside it.</summary>
internal static class KeyRow
{
	/// <summary>
	/// Callers add the grid to their dialog and read the change back through Value on the returned
	/// slider.
	/// </summary>
	public static (Grid grid, Slider key) Make()
	{
		// Snapping to ticks of 1 keeps the value on whole steps, so the readout and Value agree.
		var key = new Slider { Minimum = -12, Maximum = 12, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true };
		var keyValue = new TextBlock { Text = "0", VerticalAlignment = VerticalAlignment.Center, MinWidth = 28, TextAlignment = TextAlignment.Right };
		// Zero shows as a bare "0"; any other change goes through SongKey.Format, such as +2 or
		// -3.
		key.ValueChanged += (_, _) => keyValue.Text = Value(key) == 0 ? "0" : SongKey.Format(Value(key));

		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
		Look.Put(grid, new TextBlock { Text = "Key", VerticalAlignment = VerticalAlignment.Center }, 0, 0, 1);
		Look.Put(grid, key, 0, 1, 1);
		Look.Put(grid, keyValue, 0, 2, 1);
		return (grid, key);
	}

	/// <summary>The slider's key change, rounded to a whole step.</summary>
	public static int Value(Slider key) => (int)Math.Round(key.Value);
}
