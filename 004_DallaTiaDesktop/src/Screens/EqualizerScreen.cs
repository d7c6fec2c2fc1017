using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Screens;

/// <summary>A graphic equaliser, with Winamp's presets.</summary>
public sealed class EqualizerScreen : IScreen
{
    const double SliderHeight = 160;

    readonly UserSettingsStore _settings;
    readonly ISongPlayer _playback;
    readonly CheckBox _on;
    readonly ComboBox _presets;
    readonly Button _flat;
    readonly Slider[] _bands;
    readonly TextBlock[] _gains;
    bool _hidden;
    bool _onScreen;

    /// <summary>The presets we last put in the combo box, so it is refilled only when they change.</summary>
    IReadOnlyDictionary<string, float[]>? _listedPresets;

    /// <summary>Whether the controls are being filled from the settings, so that their change events don't save them back.</summary>
    bool _filling;

    public EqualizerScreen(UserSettingsStore settings, ISongPlayer playback)
    {
        _on = new CheckBox { Content = "Play songs and filler music through the equalizer", Margin = new Thickness(0, 0, 0, 8) };
        _presets = new ComboBox { Width = 180, Margin = new Thickness(0, 0, 6, 8), VerticalAlignment = VerticalAlignment.Center };
        _flat = new Button { Content = "Flat", Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        _bands = [.. EqualizerBands.Frequencies.Select(_ => new Slider
        {
            Orientation = Orientation.Vertical,
            Minimum = -12,
            Maximum = 12,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            TickPlacement = TickPlacement.Outside,
            SmallChange = 1,
            LargeChange = 3,
            Height = SliderHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
        })];
        // What each slider is set to, printed above it.
        _gains = [.. EqualizerBands.Frequencies.Select(_ => new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) })];
        _settings = settings;
        _playback = playback;
        // Kept apart from Hidden so OnSettingsChanged can tell a change to HideEqualizer from any
        // other save.
        _hidden = settings.Settings.HideEqualizer;
        View = Build();

        ToolTip.SetTip(_on, "Off, songs play as recorded; the sliders are kept for next time");
        ToolTip.SetTip(_presets, "Set the sliders from one of Winamp's presets, and turn the equalizer on");
        ToolTip.SetTip(_flat, "Put every slider back to 0 dB");

        // A check box set from the settings raises this too, so the flag keeps that from saving
        // the same value back.
        _on.IsCheckedChanged += (_, _) =>
        {
            if (!_filling) SaveSetting(s => s.EqualizerOn = _on.IsChecked ?? false);
        };
        _presets.SelectionChanged += (_, _) => PresetChosen();
        _flat.Click += (_, _) => SaveSetting(s =>
        {
            // Emptied, not filled with zeros, and the preset cleared, so that GainsFrom gives back
            // flat gains.
            s.EqualizerGains = [];
            s.EqualizerPreset = null;
        });
        foreach (var slider in _bands)
            slider.ValueChanged += (_, _) => BandMoved();

        // A Settings save, its own or another screen's, arrives on the thread that made it.
        _settings.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(OnSettingsChanged);

        // The controls are filled from the settings each time the screen is shown.
        View.AttachedToVisualTree += (_, _) => { _onScreen = true; ShowSettings(); };
        View.DetachedFromVisualTree += (_, _) => _onScreen = false;
    }

    public string NavigationText => "Equalizer";

    public Control View { get; }

    public bool Hidden => _settings.Settings.HideEqualizer;

    public Action<UserSettings> HideInSettings => settings => settings.HideEqualizer = true;

    public event EventHandler? HiddenChanged;

    Control Build()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new("Auto,Auto,Auto"),
            RowDefinitions = new("Auto,Auto,Auto"),
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Look.Put(layout, _on, 0, 0, 3);
        Look.Put(layout, new TextBlock { Text = "Preset:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 8) }, 1, 0);
        Look.Put(layout, _presets, 1, 1);
        Look.Put(layout, _flat, 1, 2);

        // The sliders get a grid of their own, a column each: its gain above it and its frequency below.
        var sliders = new Grid
        {
            RowDefinitions = new("Auto,Auto,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        for (var i = 0; i < EqualizerBands.Frequencies.Length; i++)
        {
            sliders.ColumnDefinitions.Add(new(GridLength.Auto) { MinWidth = 44 });
            var frequency = new TextBlock
            {
                Text = EqualizerBands.FrequencyName(EqualizerBands.Frequencies[i]),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Look.Put(sliders, _gains[i], 0, i);
            Look.Put(sliders, _bands[i], 1, i);
            Look.Put(sliders, frequency, 2, i);
            ToolTip.SetTip(_bands[i], $"{EqualizerBands.Frequencies[i]:0} Hz");
        }
        Look.Put(layout, sliders, 2, 0, 3);

        // In a window smaller than the sliders, they scroll.
        var scroll = new ScrollViewer
        {
            Content = layout,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        return scroll;
    }

    void OnSettingsChanged()
    {
        // While the screen is hidden, the controls are left as they are; attaching it again
        // refills them.
        if (_onScreen) ShowSettings();

        // Settings.Changed reports every save, so only a change to HideEqualizer is passed on.
        if (_settings.Settings.HideEqualizer == _hidden) return;
        _hidden = _settings.Settings.HideEqualizer;
        HiddenChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Put the settings in the controls - when the screen is shown, and on each save while it is.</summary>
    void ShowSettings()
    {
        var settings = _settings.Settings;
        var presets = _playback.Equalizer?.Presets;
        // Raised before any control is set, so every change event fired while filling is ignored
        // instead of saved back; the finally lowers it even if filling throws.
        _filling = true;
        try
        {
            // The combo box is refilled only when the presets change.
            if (presets != _listedPresets)
            {
                _listedPresets = presets;
                _presets.ItemsSource = new[] { new PresetChoice(null, "Custom") }
                    .Concat((presets?.Keys ?? []).Select(preset => new PresetChoice(preset, EqualizerBands.PresetName(preset))))
                    .ToList();
            }
            // With no presets, the box holds only "Custom" and stays disabled.
            _presets.IsEnabled = presets is { Count: > 0 };
            var choices = (IReadOnlyList<PresetChoice>)_presets.ItemsSource!;
            var current = settings.EqualizerPreset;
            // A saved preset no longer listed finds no match, so the first choice, "Custom", is
            // selected instead of leaving the box empty.
            _presets.SelectedItem = choices.FirstOrDefault(choice => choice.Preset == current) ?? choices.FirstOrDefault();

            _on.IsChecked = settings.EqualizerOn;
            var gains = EqualizerBands.GainsFrom(settings);
            // Filled by the length of the gains, so this relies on GainsFrom never returning more
            // values than there are sliders.
            for (var i = 0; i < gains.Length; i++)
            {
                // The sliders snap to whole decibels, so a fractional saved gain is shown rounded
                // there, while the label above prints it rounded to a whole number.
                _bands[i].Value = Math.Round(gains[i]);
                // The format gives a sign to nonzero gains: 3 prints as "+3", -2.6 as "-3", and 0
                // as "0".
                _gains[i].Text = $"{gains[i]:+0;-0;0}";
            }
            // The Flat button is enabled only while some band is off 0 dB.
            _flat.IsEnabled = gains.Any(gain => gain != 0);
        }
        finally
        {
            _filling = false;
        }
    }

    /// <summary>Apply the chosen preset through the equalizer, and save it.</summary>
    void PresetChosen()
    {
        // "Custom" carries no preset and is ignored, as is any choice made while the controls are
        // being filled.
        if (_filling || _presets.SelectedItem is not PresetChoice { Preset: { } preset }) return;
        // With no equalizer in the player, a preset choice is neither applied nor saved.
        if (_playback.Equalizer is { } equalizer)
            SaveSetting(settings => equalizer.UsePreset(settings, preset));
    }

    void BandMoved()
    {
        if (_filling) return;
        SaveSetting(settings =>
        {
            // Every slider is saved together, not just the one that moved, so the stored gains
            // always cover every band.
            settings.EqualizerGains = [.. _bands.Select(slider => (float)Math.Round(slider.Value))];
            // Cleared so that the combo box falls back to "Custom" on the next fill, since no
            // listed choice has a null preset except that one.
            settings.EqualizerPreset = null; // moved by hand, the sliders no longer match a preset
        });
    }

    void SaveSetting(Action<UserSettings> change)
    {
        // The change is kept in memory even when the save below fails, so the screen and player
        // still follow it.
        change(_settings.Settings);
        try
        {
            _settings.Save();
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            // Settings that cannot be written; the equaliser still works.
        }
    }

    /// <summary>A preset in the combo box - a record, so choices compare by value.</summary>
    sealed record PresetChoice(string? Preset, string Text)
    {
        public override string ToString() => Text; // the combo box shows the preset's name
    }
}
