/*
 * Tests the logging pipeline: registration with the replacement logger, the preset factory, the
 * provider's level, exclusion and category rules, scope handling, the recent-log buffer and
 * message layouts. Parallel test runs are disabled because one test swaps the process-wide
 * Console.Out.
 */
using App.Formatting;
using App.Logging;
using App.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

public class LoggingTests
{
    /// <summary>
    /// A fresh, unique path under the temp folder on each call, so tests never share log files.
    /// </summary>
    internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A minimal ICategoryRegistration that maps one type to one category name.
    /// </summary>
    private sealed record Registration(Type CategoryType, string CategoryName) : ICategoryRegistration;

    /// <summary>
    /// A nested type: its FullName contains '+', which lets the map test compare both spellings of
    /// the name.
    /// </summary>
    public sealed class Nested
    {
    }

    [Fact]
    public void AddLoggingServicesWithReplacementWritesAtOrAboveMinimumLevelToConsoleFileAndBuffer()
    {
        var folder = NewFolder();
        var console = new StringWriter();
        var original = Console.Out;
        // Console output is captured so the console handler's text can be checked; finally
        // restores the writer.
        Console.SetOut(console);
        try
        {
            var services = new ServiceCollection().AddLoggingServices(options =>
            {
                options.ReplaceMicrosoftLogger = true;
                options.EnableFile = true;
                options.LogDirectory = folder;
                options.MinimumLevel = LogLevel.Warning;
            });
            using (var provider = services.BuildServiceProvider())
            {
                var logger = provider.GetRequiredService<ILogger<LoggingTests>>();
                // ReplaceMicrosoftLogger makes ILogger<T> resolve to CategoryLogger<T>.
                Assert.IsType<CategoryLogger<LoggingTests>>(logger);
                logger.LogWarning("kept {Count}", 1);
                // Below the Warning minimum, so the IsEnabled check drops it before any handler
                // sees it.
                logger.LogInformation("dropped");

                var entry = Assert.Single(provider.GetRequiredService<IEventBatch>().Take());
                Assert.Equal("kept 1", entry.Message);
                Assert.Equal(LogLevel.Warning, entry.Level);
                Assert.Equal(typeof(LoggingTests).FullName, entry.Category);
                // Template values keep their type in Properties: here the int 1, not text.
                Assert.Equal(1, entry.Properties["Count"]);
            }

            // These checks run after the provider has been disposed.
            Assert.Contains("kept 1", console.ToString());
            Assert.DoesNotContain("dropped", console.ToString());
            // The log file's name starts with the default profile name "App".
            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "App*")));
            Assert.Contains("kept 1", text);
            Assert.DoesNotContain("dropped", text);
            Assert.EndsWith(StringTable.StringEntry168() + Environment.NewLine, text);
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void CreateLoggerFactoryPresetWritesInformationToTheLogFile()
    {
        var folder = NewFolder();
        // The preset writes Information and above to the file under the profile "preset"; Debug
        // falls below that.
        using (var factory = LoggingServiceExtensions.CreateLoggerFactory(options =>
        {
            options.LogDirectory = folder;
            options.ProfileName = "preset";
            options.EnableConsole = false;
        }))
        {
            var logger = factory.CreateLogger("Sample.Category");
            logger.LogInformation("hello {Name}", "world");
            logger.LogDebug("hidden");
        }

        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "preset*")));
        // The file shows the category's last segment, "Category", before the message.
        Assert.Contains("Category" + StringTable.StringEntry67() + "hello world", text);
        Assert.DoesNotContain("hidden", text);
    }

    [Fact]
    public void ProviderAppliesLevelExclusionAndCategoryMap()
    {
        var buffer = new RecentLogBuffer();
        var options = new LoggingOptions { ExcludedCategories = { "Noisy" } };
        var registrations = new[] { new Registration(typeof(Nested), "Mapped") };
        using var provider = new EnrichingLoggerProvider(buffer, options, null, registrations);

        // Both "Noisy.Child" and "Parent.Noisy" are shut off at every level by the "Noisy"
        // exclusion.
        Assert.False(provider.CreateLogger("Noisy.Child").IsEnabled(LogLevel.Error));
        Assert.False(provider.CreateLogger("Parent.Noisy").IsEnabled(LogLevel.Error));
        var logger = provider.CreateLogger("Parent.Quiet");
        // The default minimum is Information: Information passes, Debug doesn't, and None is never
        // enabled.
        Assert.True(logger.IsEnabled(LogLevel.Information));
        Assert.False(logger.IsEnabled(LogLevel.Debug));
        Assert.False(logger.IsEnabled(LogLevel.None));

        // Only the dotted name matches the registration and becomes "Mapped". The raw FullName
        // with '+' is kept as the category.
        provider.CreateLogger(typeof(Nested).FullName!.Replace('+', '.')).LogError("mapped");
        provider.CreateLogger(typeof(Nested).FullName!).LogError("unmapped");
        Assert.Equal(new[] { "Mapped", typeof(Nested).FullName }, buffer.Take().Select(entry => entry.Category));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ScopesAddTheirPairsMaskSensitiveKeysAndTheirTextsWhenIncluded(bool includeScopes)
    {
        var buffer = new RecentLogBuffer();
        using var provider = new EnrichingLoggerProvider(buffer, new LoggingOptions { IncludeScopes = includeScopes });
        var logger = provider.CreateLogger("Scoped");
        using (logger.BeginScope("outer"))
        using (logger.BeginScope(new Dictionary<string, object> { ["Order"] = 7, [StringTable.StringEntry108()] = "secret" }))
        {
            logger.LogInformation("inside");
        }

        var properties = Assert.Single(buffer.Take()).Properties;
        Assert.Equal(7, properties["Order"]);
        Assert.Equal(StringTable.StringEntry107(), properties[StringTable.StringEntry108()]);
        // The Scopes key exists only when IncludeScopes is true, with the outermost scope first.
        Assert.Equal(includeScopes, properties.TryGetValue("Scopes", out var scopes));
        if (includeScopes)
        {
            Assert.StartsWith("outer => ", (string)scopes!);
        }
    }

    [Fact]
    public void RecentLogBufferKeepsTheNewestEntriesUpToItsCapacity()
    {
        var buffer = new RecentLogBuffer(2);
        foreach (var message in new[] { "a", "b", "c" })
        {
            buffer.Handle(Entry(message));
        }

        // Capacity 2 after three entries drops "a".
        Assert.Equal(new[] { "b", "c" }, buffer.Take().Select(entry => entry.Message));
        // Take(1) returns only the newest entry.
        Assert.Equal("c", Assert.Single(buffer.Take(1)).Message);
        buffer.Clear();
        Assert.Empty(buffer.Take());
    }

    [Fact]
    public void MessageFormatterLayoutsDifferInLevelPropertiesAndSanitizeText()
    {
        var formatter = new MessageFormatter();
        var entry = Entry("caf\u00e9 \u2192 bar") with
        {
            EventId = new EventId(5, "Saved"),
            Properties = new Dictionary<string, object?> { ["b"] = "two words", ["a"] = 1, ["skip"] = null },
            Exception = new InvalidOperationException("boom"),
        };

        var normal = formatter.Format(entry, Severity.Normal);
        // The normal layout shows é as '?' and the arrow as a table text.
        Assert.Contains(StringTable.StringEntry150() + StringTable.StringEntry143() + "Category" + StringTable.StringEntry67() + "caf? " + StringTable.StringEntry153() + " bar", normal);
        Assert.Contains(StringTable.StringEntry144() + "5", normal);
        // Properties come sorted by key, so a comes before b, and null values are left out.
        Assert.True(normal.IndexOf("a" + StringTable.StringEntry184() + "1") < normal.IndexOf("b" + StringTable.StringEntry184()));
        Assert.DoesNotContain("skip", normal);
        Assert.Contains(Environment.NewLine + "System.InvalidOperationException: boom", normal);

        var critical = formatter.Format(entry, Severity.Critical);
        // The critical layout puts a one-letter level code, E for Error, before the category and
        // omits the event id text.
        Assert.Contains(StringTable.StringEntry67() + "E" + StringTable.StringEntry77() + "Category", critical);
        Assert.DoesNotContain(StringTable.StringEntry144(), critical);
        Assert.Equal("B", MessageFormatter.GetShortCategory("A.B"));
        // A name ending in '.' comes back unchanged.
        Assert.Equal("A.B.", MessageFormatter.GetShortCategory("A.B."));
    }

    /// <summary>
    /// A bare Error entry in "Sample.Category" with no properties, which tests derive from with
    /// "with".
    /// </summary>
    internal static LogEntry Entry(string message) =>
        new(DateTimeOffset.Now, LogLevel.Error, "Sample.Category", default, message, null, new Dictionary<string, object?>());
}
