using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace DallaTia.Desktop;

public static class Dialogs
{
    /// <summary>
    /// Null when the control is not yet in a window, or its top level is not a Window.
    /// </summary>
    public static Window? OwnerOf(Control control)
    {
        return TopLevel.GetTopLevel(control) as Window;
    }

    public static async Task ShowAsync(Control owner, string message, string title)
    {
        // Without an owner window nothing is shown.
        if (OwnerOf(owner) is not { } parent) return;

        // One button is both default and cancel, so Enter and Escape both close the message.
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 80 };
        var dialog = Make(title, Message(message), [ok]);
        ok.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(parent);
    }

    // defaultNo - No as the default for questions where Enter must not
    // be able to do harm.
    public static async Task<bool> AskAsync(Control owner, string message, string title, bool defaultNo = false)
    {
        if (OwnerOf(owner) is not { } parent) return false;

        // Only No is the cancel button, so Escape and closing the window both give false.
        var yes = new Button { Content = "Yes", IsDefault = !defaultNo, MinWidth = 80 };
        var no = new Button { Content = "No", IsDefault = defaultNo, IsCancel = true, MinWidth = 80 };
        var dialog = Make(title, Message(message), [yes, no]);

        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        // Closing by the title bar returns default(bool), which is false.
        return await dialog.ShowDialog<bool>(parent);
    }

    // An OK/Cancel question: Enter confirms, Escape cancels.
    public static async Task<bool> ConfirmAsync(Control owner, string message, string title)
    {
        if (OwnerOf(owner) is not { } parent) return false;

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        var dialog = Make(title, Message(message), [ok, cancel]);
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        return await dialog.ShowDialog<bool>(parent);
    }

    // Null when cancelled or left empty.
    public static async Task<string?> AskNameAsync(Control owner, string title, string current)
    {
        // MaxLength caps typed input at 200 characters.
        if (OwnerOf(owner) is not { } parent) return null;

        var name = new TextBox { Text = current, MinWidth = 300, MaxLength = 200 };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        var content = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Text = "Name:" }, name },
        };
        var dialog = Make(title, content, [ok, cancel]);
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        // Focus is set when the window is open, not before - the textbox is
        // not visual before that. SelectAll so the name can be typed over.
        dialog.Opened += (_, _) =>
        {
            name.Focus();
            name.SelectAll();
        };
        // A name of only whitespace counts as empty and yields null; otherwise the trimmed text is
        // returned.
        return await dialog.ShowDialog<bool>(parent)
            ? name.Text?.Trim() is { Length: > 0 } n ? n : null
            : null;
    }

    // The buttons sit right-aligned in a strip docked at the bottom; the
    // dialog sizes to its content.
    public static Window Make(string title, Control content, params Button[] buttons)
    {
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Children = { }
        };
        foreach (var button in buttons) strip.Children.Add(button);

        var panel = new DockPanel { Margin = new Avalonia.Thickness(16) };
        // The strip must be added before the content: DockPanel lets its last child fill the
        // remaining space.
        DockPanel.SetDock(strip, Dock.Bottom);
        panel.Children.Add(strip);
        panel.Children.Add(content);

        // MinWidth keeps short messages from giving a narrow dialog; CenterOwner relies on
        // ShowDialog getting an owner.
        return new Window
        {
            Title = title,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            // Theme colour for the dialog background.
            Background = Look.Window,
            MinWidth = 320,
        };
    }

    private static TextBlock Message(string message)
    {
        // Wrapping at 460 keeps long messages from widening the size-to-content dialog without
        // limit.
        return new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 460 };
    }
}
