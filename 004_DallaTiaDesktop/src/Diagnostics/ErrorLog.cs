using Avalonia.Threading;
using DallaTia.Settings;
using Microsoft.Extensions.Logging;

namespace DallaTia.Desktop.Diagnostics;

/// <summary>
/// The error log, kept with the app's data (errors.log beside the settings): errors nobody caught,
/// on the UI thread or in a task nobody awaited, and what the logging reports as an error.
/// </summary>
public static class ErrorLog
{
    /// <summary>Set to anything, this variable makes the main window raise a test error once it opens,
    /// to see the log at work.</summary>
    public const string TestErrorVariable = "DALLATIA_TEST_ERROR";

    private static readonly object Writing = new();

    public static string FilePath => UserSettingsStore.InFolder("errors.log");

    /// <summary>Watches the whole process: errors that end it, and failed tasks nobody observed.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("Unhandled error", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("Unobserved task error", e.Exception);
    }

    /// <summary>Watches the UI thread, once Avalonia has one.</summary>
    public static void WatchUiThread() =>
        Dispatcher.UIThread.UnhandledException += (_, e) => Write("UI thread error", e.Exception);

    public static void StartTestErrorIfAsked()
    {
        if (Environment.GetEnvironmentVariable(TestErrorVariable) is { Length: > 0 })
            Dispatcher.UIThread.Post(() => throw new InvalidOperationException("A test error, raised because " + TestErrorVariable + " is set."));
    }

    public static void Write(string what, Exception? error)
    {
        // The log must never be the reason the app fails, so a log that can't be written is let go.
        try
        {
            lock (Writing)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}: {error}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Hands the logging's errors on to the error log.</summary>
public sealed class ErrorLogLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new Logger(categoryName);

    public void Dispose() { }

    private sealed class Logger(string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                ErrorLog.Write($"{logLevel} in {category}: {formatter(state, exception)}", exception);
        }
    }
}
