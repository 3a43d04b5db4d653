namespace App.Logging;

/// <summary>
/// Represents a strict-equality value object describing a successfully or unsuccessfully written crash-report file.
/// </summary>
public sealed record Outcome(
    string ReportId,
    string Summary,
    string? FilePath,
    bool IsSucceeded,
    string? PersistenceError);
