using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace XWinUI.Platform;

/// <summary>
/// App-wide logging access, usable by classes that are not constructed through DI.
/// </summary>
public static class LoggerContext
{
    /// <summary>The app's `ILoggerFactory`; set this from the entry point before anything logs or calls `CreateLogger`.</summary>
    public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

    /// <summary>
    /// Factory is read on each call, so loggers created before Factory is set stay bound to the
    /// null factory.
    /// </summary>
    public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();

    public static ILogger CreateLogger(Type type) => Factory.CreateLogger(type);
}
