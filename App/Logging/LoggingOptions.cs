using Microsoft.Extensions.Logging;

namespace App.Logging;

/// <summary>
/// Settings that choose the level, the outputs and the filters of the logging pipeline.
/// </summary>
public sealed class LoggingOptions
{
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;
    public bool EnableConsole { get; set; } = true;
    public bool EnableFile { get; set; }
    public bool EnableDebugOutput { get; set; }
    public bool EnableMemoryBuffer { get; set; } = true;
    public bool IncludeScopes { get; set; }
    public bool ReplaceMicrosoftLogger { get; set; }
    /// <summary>
    /// The file handler passes this to FileLogger as the prefix of the log file's name.
    /// </summary>
    public string ProfileName { get; set; } = "App";
    public string LogDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "logs");
    public IList<string> ExcludedCategories { get; set; } = new List<string>();
}
