namespace DallaTia.Desktop;

/// <summary>The UI's timers, as the host registers them; nothing asks them for anything yet.</summary>
public interface IUiTimers;

/// <summary>Avalonia's timers.</summary>
public sealed class AvaloniaTimers : IUiTimers;
