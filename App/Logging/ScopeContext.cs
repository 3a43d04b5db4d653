namespace App.Logging;

/// <summary>
/// Registered by ConfigureFrameworkIntegration; nothing in the library reads it yet.
/// </summary>
public sealed class ScopeContext
{
}
