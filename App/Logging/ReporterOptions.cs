namespace App.Logging;

/// <summary>
/// Where and whether CrashReporter writes its reports, and the key that encrypts them.
/// </summary>
public sealed class ReporterOptions
{
    public string ApplicationName { get; set; } = string.Empty;
    /// <summary>
    /// A blank path lets CrashReporter choose the application's storage directory.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public string? EncryptionKey { get; private set; }

    public void Encrypt(string key) => EncryptionKey = key;
}
