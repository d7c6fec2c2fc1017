using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DallaTia.Models;
using static DallaTia.Rotation.RotationService;

namespace DallaTia.Desktop.Screens;

/// <summary>The Add to Queue dialog: pick a saved singer to put the song in their queue, or type a new singer's name (optionally as a one-off that isn't saved), and set the song's key.</summary>
public static class QueueSingerChoiceWindow
{
	/// <summary>What the DJ chose: exactly one of Singer (saved) / NewSingerName (a new singer), plus the key change (0 = the song's own) and whether a new singer is a one-off that isn't saved.</summary>
	public sealed record Choice(SavedSinger? Singer, string NewSingerName, bool OneOff, int KeyChange);

	/// <summary>null when Cancelled. The song is shown as the dialog's heading.</summary>
	public static async Task<Choice?> AskAsync(Control? owner, CatalogSong song, IReadOnlyList<SavedSinger> singers)
	{
		var window = Dialogs.OwnerOf(owner);
		if (window is null) return null;

		var find = new TextBox { MaxLength = 200 };
		// The list is 24 pixels per row, clamped to between 6 and 16 rows, so 3 singers still get
		// 144 and 40 get 384.
		var list = new ListBox
		{
			Height = 24 * Math.Clamp(singers.Count, 6, 16),
			ItemTemplate = new FuncDataTemplate<SavedSinger>((singer, _) => new TextBlock { Text = singer?.Name }),
		};
		var newName = new TextBox { MaxLength = 200 };
		var oneOff = new CheckBox { Content = "One-off (not saved)", VerticalAlignment = VerticalAlignment.Center };
		ToolTip.SetTip(oneOff, "One-off singer: add the song to the queue without saving them to Singers & Sets");
		var (keyRow, key) = KeyRow.Make();
		var add = new Button { Content = "Add to Queue", IsDefault = true, MinWidth = 80 };
		var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

		// Adding needs a saved singer picked or a new name typed.
		void updateAdd() => add.IsEnabled = list.SelectedItem is not null || (newName.Text ?? "").Trim().Length > 0;

		// Lists the saved singers matching the Find text, keeping the picked one if it's still listed, else picking the first match.
		void filter()
		{
			var selected = list.SelectedItem as SavedSinger;
			var text = (find.Text ?? "").Trim();
			var matches = singers.Where(s => s.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToList();
			list.ItemsSource = matches;
			// Matching is by equality, so the pick survives only when the same record is still
			// among the matches.
			if (selected is not null && matches.Contains(selected)) list.SelectedItem = selected;
			else if (text.Length > 0 && matches.Count > 0) list.SelectedIndex = 0;
			updateAdd();
		}

		// Run once before wiring events so the list starts filled and Add starts disabled when
		// nothing is picked.
		filter();
		find.TextChanged += (_, _) => filter();
		list.SelectionChanged += (_, _) =>
		{
			// Picking a saved singer clears the typed name, so at most one of the two is ever set.
			if (list.SelectedItem is not null) newName.Text = "";
			updateAdd();
		};
		newName.TextChanged += (_, _) =>
		{
			// Only a name with something in it clears the pick; spaces alone leave it in place.
			if ((newName.Text ?? "").Trim().Length > 0) list.SelectedItem = null;
			updateAdd();
		};

		var body = new StackPanel { Spacing = 8, MinWidth = 420 };
		body.Children.Add(new TextBlock { Text = SingerChoiceWindow.SongHeading(song), TextWrapping = TextWrapping.Wrap, MaxWidth = 600 });
		body.Children.Add(SingerChoiceWindow.LabelledRow("Find a saved singer", find));
		body.Children.Add(list);
		body.Children.Add(SingerChoiceWindow.NewSingerRow(newName, oneOff));
		body.Children.Add(keyRow);

		var dialog = Dialogs.Make("Add to Queue", body, add, cancel);
		// Enter triggers the default button even when it is disabled, so the check stops an empty
		// choice closing the dialog.
		add.Click += (_, _) => { if (add.IsEnabled) dialog.Close(true); };
		cancel.Click += (_, _) => dialog.Close(false);
		list.DoubleTapped += (_, _) => { if (list.SelectedItem is not null) dialog.Close(true); };
		SingerChoiceWindow.GoDownToList(find, list);
		dialog.Opened += (_, _) => find.Focus();

		if (!await dialog.ShowDialog<bool>(window)) return null;
		// A picked singer wins; the typed name and one-off flag count only when nothing is picked.
		var singer = list.SelectedItem as SavedSinger;
		return new Choice(
			singer,
			singer is null ? (newName.Text ?? "").Trim() : "",
			singer is null && oneOff.IsChecked == true,
			KeyRow.Value(key));
	}
}
