using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace DallaTia.Desktop.Screens;

/// <summary>The Rename Singer dialog: a singer's name can be wrong or spelled the way it was heard, and a saved one can go by a stage name. One name field is all there is to it.</summary>
public static class RenameSingerWindow
{
	/// <summary>The dialog's title.</summary>
	public const string Title = "Rename Singer";

	/// <summary>null when Cancelled. Saved is whether the singer is saved on Singers & Sets too, which only changes the note shown.</summary>
	public static async Task<string?> AskAsync(Control? owner, string currentName, bool saved)
	{
		var window = Dialogs.OwnerOf(owner);
		if (window is null) return null;

		var name = new TextBox { Text = currentName, MaxLength = 200, MinWidth = 360 };
		var note = new TextBlock
		{
			Text = saved
				? "They're a saved singer, so they're renamed on Singers & Sets too, keeping their songs."
				: "They're a one-off singer, so they're renamed in tonight's rotation only.",
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 360,
			Margin = new Thickness(0, 8, 0, 0),
		};
		var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
		var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

		// Only a name with something in it can be saved.
		name.TextChanged += (_, _) => ok.IsEnabled = (name.Text ?? "").Trim().Length > 0;

		const string title = Title;
		var body = new StackPanel { Spacing = 4 };
		body.Children.Add(new TextBlock { Text = "Name:" });
		body.Children.Add(name);
		body.Children.Add(note);

		var dialog = Dialogs.Make(title, body, ok, cancel);
		// Enter reaches the default button even when disabled; without this check a blank name
		// could be returned.
		ok.Click += (_, _) => { if (ok.IsEnabled) dialog.Close(true); };
		cancel.Click += (_, _) => dialog.Close(false);
		dialog.Opened += (_, _) =>
		{
			name.Focus();
			// Selecting the whole name lets the DJ type over it at once.
			name.SelectAll();
		};
		// The name comes back trimmed; an unchanged name is returned too, not null.
		return await dialog.ShowDialog<bool>(window) ? (name.Text ?? "").Trim() : null;
	}
}
