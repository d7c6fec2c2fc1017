/*
 * Checks the equalizer screen headlessly. A test picks a preset in its single ComboBox or moves a
 * slider, then reads the gains, preset and on-state back from the settings file and the ten
 * sliders from the view. The saved values are checked straight away, while the slider positions
 * are awaited with ProgramRig.Until.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Desktop.Screens;
using DallaTia.Playback;
using DallaTia.Tests.Program;

namespace DallaTia.Tests.Screens;

[Collection(nameof(ProgramRig))]
public class EqualizerScreenTests
{
    [Fact]
    public async Task A_preset_sets_the_sliders_turns_the_equalizer_on_and_its_gains_are_saved()
    {
        using var rig = new ProgramRig();

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<EqualizerScreen>(rig);
            var presets = screen.View.GetLogicalDescendants().OfType<ComboBox>().Single();
            presets.SelectedItem = presets.Items.Single(item => item!.ToString() == "Rock");

            // The expected gains come from the program's own preset table, so the test follows
            // whatever that table holds.
            var rock = WinampEqualizerPresets.All["EQU_PRESET_WINAMP_ROCK"];
            var saved = Shown.Saved(rig);
            Assert.Equal(("EQU_PRESET_WINAMP_ROCK", true), (saved.EqualizerPreset, saved.EqualizerOn));
            Assert.Equal(rock, saved.EqualizerGains);
            var sliders = Sliders(screen);
            // The sliders update after the selection, so the test waits for the first band before
            // comparing all of them.
            Assert.True(await ProgramRig.Until(() => sliders[0].Value == 5));
            // The sliders show gains rounded to whole numbers, while the saved gains keep the
            // exact preset values.
            Assert.Equal(rock.Select(gain => Math.Round(gain)), sliders.Select(slider => slider.Value));
            Assert.True(screen.View.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked);
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_slider_moved_by_hand_leaves_the_preset_for_Custom_and_Flat_puts_every_band_at_zero()
    {
        using var rig = new ProgramRig();

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<EqualizerScreen>(rig);
            var presets = screen.View.GetLogicalDescendants().OfType<ComboBox>().Single();
            presets.SelectedItem = presets.Items.Single(item => item!.ToString() == "Club");
            var sliders = Sliders(screen);
            // Club's fourth band is at 4, which shows the preset has reached the sliders.
            Assert.True(await ProgramRig.Until(() => sliders[3].Value == 4));

            // Moving a slider by hand clears the saved preset name. It keeps Club's other gains
            // with only the second band changed.
            sliders[1].Value = -7;
            var saved = Shown.Saved(rig);
            Assert.Null(saved.EqualizerPreset);
            Assert.Equal([0, -7, 2, 4, 4, 4, 2, 0, 0, 0], saved.EqualizerGains);
            Assert.True(await ProgramRig.Until(() => presets.SelectedItem?.ToString() == "Custom"));

            await Shown.Click(screen.View, "Flat");
            // Flat saves an empty list of gains, not ten zeros.
            Assert.Empty(Shown.Saved(rig).EqualizerGains);
            Assert.True(await ProgramRig.Until(() => sliders.All(slider => slider.Value == 0)));
            // Flat is disabled once every band is already at zero.
            Assert.False(Shown.Button(screen.View, "Flat").IsEnabled);
            Assert.True(Shown.Saved(rig).EqualizerOn);
            Shown.Close(rig, window);
        });
    }

    private static List<Slider> Sliders(EqualizerScreen screen) => screen.View.GetLogicalDescendants().OfType<Slider>().ToList();
}
