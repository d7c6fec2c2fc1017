using Avalonia.Threading;
using DallaTia.Desktop.Engine;
using DallaTia.Settings;

namespace DallaTia.Desktop.Player;

/// <summary>
/// Turns MIDI engine messages into pedal actions. Opening a device should
/// never fire anything, so messages only act once the engine has been
/// started. Learning takes precedence over actions. While learning, a control
/// that arrives in a burst is treated as a noisy knob rather than a pedal and
/// is ignored.
/// </summary>
public sealed class MidiPedal : IDisposable
{
    private readonly IMidiInput _input;
    private readonly UserSettingsStore _settings;

    private const int NoisyMessageCount = 3;
    private readonly Dictionary<MidiControl, Queue<DateTime>> _recent = new();
    private bool _started;
    private Action<MidiControl>? _learning;

    public MidiPedal(IMidiInput input, UserSettingsStore settings)
    {
        _input = input;
        _settings = settings;
    }

    /// <summary>Fired for a pressed control that matches an assignment.</summary>
    public event EventHandler<PedalAction>? Pressed;

    /// <summary>The set of input devices changed.</summary>
    public event EventHandler? DevicesChanged;

    public IReadOnlyList<string> DeviceNames => _input.DeviceNames;

    public void Start()
    {
        // Repeated calls must not subscribe the handlers twice.
        if (_started)
            return;

        _started = true;
        _input.MessageReceived += OnMessage;
        _input.DevicesChanged += OnDevicesChanged;
        _input.Start();
        // Raised once on start so listeners can read the initial device list.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Captures the next deliberate press for learning. The callback runs on
    /// the UI thread.
    /// </summary>
    public void Learn(Action<MidiControl> learned) => _learning = learned;
    public void StopLearning() => _learning = null;
    public bool IsLearning => _learning is not null;

    private void OnDevicesChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => DevicesChanged?.Invoke(this, EventArgs.Empty));

    private void OnMessage(object? sender, MidiMessage message)
    {
        var status = message.Status & 0xFF;
        var data1 = message.Data1 & 0x7F;
        var data2 = message.Data2 & 0x7F;
        // The low nibble gives channels 0–15, which are shown as 1–16.
        var channel = (status & 0x0F) + 1;

        MidiControl? control = (status & 0xF0) switch
        {
            0xB0 => new MidiControl(MidiControlKind.ControlChange, channel, data1),
            0x90 when data2 > 0 => new MidiControl(MidiControlKind.Note, channel, data1),
            0xC0 => new MidiControl(MidiControlKind.ProgramChange, channel, data1),
            _ => null
        };
        if (control is not null)
            Dispatcher.UIThread.Post(() => OnPressed(control));
    }

    private void OnPressed(MidiControl control)
    {
        // This is checked on every press, not only while learning, so each control's recent
        // history is already there when learning starts.
        var noisy = IsNoisy(control);

        var learning = _learning;
        if (learning is not null)
        {
            // A control that arrives in a burst is a knob, not a pedal.
            if (!noisy)
            {
                // This is cleared before the callback, so the callback can call Learn again
                // without its request being wiped.
                _learning = null;
                learning(control);
            }
            return;
        }

        // If several assignments share a control, only the first one fires.
        var assignment = _settings.Settings.PedalAssignments
            .FirstOrDefault(a => a.Control == control);
        if (assignment is not null)
            Pressed?.Invoke(this, assignment.Action);
    }

    /// <summary>
    /// True when the same control has arrived repeatedly in a short window, as
    /// a knob sending a stream of values would.
    /// </summary>
    private bool IsNoisy(MidiControl control)
    {
        var now = DateTime.UtcNow;
        if (!_recent.TryGetValue(control, out var times))
            _recent[control] = times = new Queue<DateTime>();

        times.Enqueue(now);
        // The queue always holds the entry just added, so Peek never runs on an empty queue.
        // Entries older than one second are dropped. Three arrivals of one control within a second
        // (say at 0.0, 0.4 and 0.8 s) make it noisy.
        while (times.Peek() < now - TimeSpan.FromSeconds(1))
            times.Dequeue();

        return times.Count >= NoisyMessageCount;
    }

    public void Dispose()
    {
        _input.MessageReceived -= OnMessage;
        _input.DevicesChanged -= OnDevicesChanged;
    }
}
