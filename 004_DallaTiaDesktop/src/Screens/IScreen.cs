using Avalonia.Controls;
using DallaTia.Settings;
using System;

namespace DallaTia.Desktop.Screens
{
    /// <summary>
    /// A navigation destination. It owns its own view.
    /// </summary>
    public interface IScreen
    {
        /// <summary>
        /// The text the navigation entry shows for this screen.
        /// </summary>
        string NavigationText { get; }

        /// <summary>
        /// The screen itself.
        /// </summary>
        Control View { get; }

        /// <summary>
        /// Right-click menu on this screen's navigation entry. Null (the
        /// default) is no menu.
        /// </summary>
        ContextMenu? NavigationMenu => null;

        /// <summary>
        /// Whether this screen is hidden from navigation. Defaults to not hidden.
        /// </summary>
        bool Hidden => false;

        /// <summary>
        /// Fires when Hidden changes.
        /// </summary>
        event EventHandler HiddenChanged
        {
            // Empty accessors let screens that never hide skip the event; subscribers are dropped
            // and never called.
            add { }
            remove { }
        }

        /// <summary>
        /// Hides this screen through the app-wide UserSettings. Null (the
        /// default) means the screen has no hide.
        /// </summary>
        Action<UserSettings>? HideInSettings => null;

        /// <summary>
        /// Fires when this screen's entry needs the user's attention.
        /// </summary>
        event EventHandler AttentionNeeded
        {
            // As with HiddenChanged, a screen without its own event silently ignores
            // subscriptions, so attention is never raised.
            add { }
            remove { }
        }
    }

    /// <summary>
    /// Stand-in for a screen that hasn't been built yet.
    /// </summary>
    public sealed class PlaceholderScreen : IScreen
    {
        /// <summary>
        /// The name serves as both the navigation label and the start of the message, so it appears
        /// twice to the user.
        /// </summary>
        public PlaceholderScreen(string name)
        {
            NavigationText = name;
            View = new TextBlock
            {
                Text = name + " hasn't been built here yet.",
                Foreground = Avalonia.Media.Brushes.Gray,
                FontSize = 16,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Neither property is overridden beyond the interface defaults, so this screen has no
        /// menu, never hides, and raises no events.
        /// </summary>
        public string NavigationText { get; }
        public Control View { get; }
    }
}
