using System.Runtime.CompilerServices;

namespace Shared.Debug;

/// <summary>
/// The numbers are handed to the proxy library as its log level and read back from its callback.
/// </summary>
public enum LogLevel
{
    Dump = 0,
    Trace = 1,
    Debug = 2,
    Info = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6
}

/// <summary>
/// Process-wide levelled logger. Lines go to <see cref="FilePath"/> when one is set, else to stderr.
/// </summary>
public static class Log
{
    private static readonly object _lock = new();

    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static string? FilePath { get; set; }

    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Trace(string? message = null, [CallerMemberName] string caller = "") => Write(LogLevel.Trace, message ?? caller);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        if (level < Level)
        {
            return;
        }

        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (_lock)
        {
            if (FilePath == null)
            {
                Console.Error.WriteLine(line);
            }
            else
            {
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
    }
}
