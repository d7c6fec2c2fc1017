using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

using DallaTia.Settings;

namespace DallaTia.Desktop;

/// <summary>
/// A named set of colours, each given as hex text, with the light or dark theme
/// variant it goes with. Shown by its name.
/// </summary>
public sealed record ColorScheme(string Name, ThemeVariant Base, string Accent, string Window, string Cell, string AlternateCell, string Header, string HeaderText, string Selection, string Line, string Chosen)
{
	/// <summary>
	/// Pickers show the scheme by its name, not the record's full member dump.
	/// </summary>
	public override string ToString() => Name;
}
/// <summary>
/// Applies a colour scheme, and the theme variant (light or dark) that goes with it,
/// by setting the app's requested theme variant, the colours of the shared brushes in
/// <c>Look</c>, and the accent and data grid resources on the application.
/// <para>
/// Which scheme is used follows the Theme setting: light, dark, or the system's own
/// light/dark setting.
/// </para>
/// </summary>
public sealed class ColorSchemes(UserSettingsStore settings)
{
	/// <summary>The schemes on offer: the dark one first, then the light one.</summary>
	public static readonly IReadOnlyList<ColorScheme> All =
	[
		new("DallaTia Dark", ThemeVariant.Dark,
			"#0078D4", "#1E1E1E", "#252526", "#2B2B2D", "#2D2D30", "#E0E0E0", "#264F78", "#3F3F46", "#3E3E42"),
		new("DallaTia Light", ThemeVariant.Light,
			"#0067C0", "#F3F3F3", "#FFFFFF", "#F7F7F7", "#E6E6E6", "#1E1E1E", "#CCE4F7", "#D0D0D0", "#C8C8C8")
	];

	/// <summary>The scheme in effect right now - the last one <see cref="ApplyChosen"/>
	/// put on the app, or, before any call has, the first.</summary>
	public ColorScheme Current { get; private set; } = All[0];

	/// <summary>Applies the light scheme when the Theme setting asks for light, else the
	/// dark one.</summary>
	public void ApplyChosen(Application app) => Apply(app, All[LightWanted(app) ? 1 : 0]);

	/// <summary>Re-applies the chosen scheme, for when the system's light or dark
	/// setting changes.</summary>
	public void FollowTheme(Application app) => ApplyChosen(app);

	/// <summary>
	/// Whether the light scheme is wanted: always for the Light setting, for the System
	/// setting when the platform reports a light theme, and never otherwise.
	/// </summary>
	private bool LightWanted(Application app) => settings.Settings.Theme switch
	{
		AppTheme.System => app.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light,
		AppTheme.Light => true,
		_ => false
	};
	/// <summary>Makes the scheme current: sets the app's theme variant, recolours the
	/// shared brushes and replaces the accent and data grid resources.</summary>
	private void Apply(Application app, ColorScheme scheme)
	{
		// Current is set before any parsing, so a hex string that fails to parse leaves Current
		// naming a scheme only partly applied.
		Current = scheme;
		app.RequestedThemeVariant = scheme.Base;
		// The shared Look brushes are recoloured in place instead of being replaced, so controls
		// already holding them update without being rebound.
		Look.Window.Color = Color.Parse(scheme.Window);
		Look.Cell.Color = Color.Parse(scheme.Cell);
		Look.AlternateCell.Color = Color.Parse(scheme.AlternateCell);
		Look.Line.Color = Color.Parse(scheme.Line);
		Look.Chosen.Color = Color.Parse(scheme.Chosen);

		// Avalonia's own accent and data grid keys, set on the application's resources so
		// they take the place of the theme's values.
		Color accent = Color.Parse(scheme.Accent);
		// Writing to the application's own resources gives these values precedence over the Fluent
		// theme's values for the same keys.
		System.Collections.Generic.IDictionary<object, object?> resources = app.Resources;
		string[] accentKeys =
		[
			"SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
			"SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3"
		];
		// Every light and dark accent shade gets the same colour, so hover and pressed states use
		// no other tint.
		foreach (string key in accentKeys) resources[key] = accent;

		// A header brush and a selection brush are each shared by several keys, so one scheme
		// change covers every state they paint.
		SolidColorBrush headerBrush = new(Color.Parse(scheme.Header));
		SolidColorBrush selectionBrush = new(Color.Parse(scheme.Selection));
		resources["DataGridColumnHeaderBackgroundBrush"] = headerBrush;
		resources["DataGridColumnHeaderHoveredBackgroundBrush"] = headerBrush;
		resources["DataGridColumnHeaderPressedBackgroundBrush"] = headerBrush;
		// A new brush is built on each apply. The old one is dropped, not recoloured.
		resources["DataGridColumnHeaderForegroundBrush"] = new SolidColorBrush(Color.Parse(scheme.HeaderText));

		string[] selectionKeys =
		[
			"DataGridRowSelectedBackgroundBrush", "DataGridRowSelectedUnfocusedBackgroundBrush",
			"DataGridRowSelectedHoveredBackgroundBrush", "DataGridRowSelectedHoveredUnfocusedBackgroundBrush"
		];
		foreach (string key in selectionKeys) resources[key] = selectionBrush;

		// Full opacity for every selected-row state, so a selected row shows the
		// scheme's selection colour as given.
		string[] opacityKeys =
		[
			"DataGridRowSelectedBackgroundOpacity", "DataGridRowSelectedUnfocusedBackgroundOpacity",
			"DataGridRowSelectedHoveredBackgroundOpacity", "DataGridRowSelectedHoveredUnfocusedBackgroundOpacity"
		];
		// The value must be a double, because Fluent binds these keys to Opacity. With 1 the
		// selection colour is drawn at full strength, not blended over the row.
		foreach (string key in opacityKeys) resources[key] = 1d;
	}
}
