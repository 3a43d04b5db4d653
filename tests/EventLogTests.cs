/*
 * Tests the file logger, the in-memory event log, the error-logger adapter and the exception
 * reporter. Results are read back from log files, from the event log and from the IEventBatch
 * service.
 */
using App.Formatting;
using App.Logging;
using App.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace App.Tests;

public class EventLogTests
{
    [Fact]
    public void FileLoggersWithOtherPrefixesGetTheirOwnFilesAndKeepAtMostTheirMaximum()
    {
        var folder = LoggingTests.NewFolder();
        // maximumEntries 2 bounds alpha's in-memory lines; beta keeps its default.
        using var alpha = new FileLogger("alpha", folder, maximumEntries: 2);
        using var beta = new FileLogger("beta", folder);

        Assert.StartsWith("alpha", Path.GetFileName(alpha.GetLogFilePath()));
        Assert.StartsWith("beta", Path.GetFileName(beta.GetLogFilePath()));
        // The latest-log file holds the current log file's path as its text.
        Assert.Equal(beta.GetLogFilePath(), File.ReadAllText(beta.GetLatestLogFilePath()));

        foreach (var line in new[] { "one", "two", "three" })
        {
            // Three records into a limit of 2 keep only the last two, so kept[1] ends with
            // "three".
            alpha.Record("Information", line);
        }
        beta.RecordError("Error", "bad");

        var kept = alpha.GetEntries(10);
        Assert.Equal(2, kept.Count);
        Assert.EndsWith("three", kept[1]);
        Assert.Contains("three", File.ReadAllText(alpha.GetLogFilePath()));
        // An error line in beta's file carries the error prefix and the separator before the
        // message.
        Assert.Contains(StringTable.StringEntry150() + StringTable.StringEntry67() + "bad", File.ReadAllText(beta.GetLogFilePath()));
        // Each prefix writes its own file, so alpha's lines never reach beta's.
        Assert.DoesNotContain("three", File.ReadAllText(beta.GetLogFilePath()));
        alpha.Flush();
        Assert.Empty(alpha.GetEntries(10));
    }

    [Fact]
    public void LoggerAdapterWritesInformationWarningAndError()
    {
        var folder = LoggingTests.NewFolder();
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddInformationLogging(options =>
        {
            options.LogDirectory = folder;
            // With the console off, entries still reach the buffer read through IEventBatch.
            options.EnableConsole = false;
        }));
        using var provider = services.BuildServiceProvider();
        var adapter = provider.GetRequiredService<IErrorLogger>();
        var failure = new InvalidOperationException("boom");

        adapter.Info("info");
        adapter.Warn("warn");
        adapter.Error("error", failure);

        var entries = provider.GetRequiredService<IEventBatch>().Take();
        // Take returns the entries in the order they were handled.
        Assert.Equal(new[] { LogLevel.Information, LogLevel.Warning, LogLevel.Error }, entries.Select(entry => entry.Level));
        Assert.All(entries, entry => Assert.Equal(typeof(LoggerAdapter).FullName, entry.Category));
        Assert.Same(failure, entries[2].Exception);
    }

    [Fact]
    public void InMemoryEventLogKeepsTheNewestHundredLines()
    {
        // Default options give an IEventLog capped at 100 lines, which is the count this test
        // relies on.
        using var provider = new ServiceCollection().AddLoggingServices().BuildServiceProvider();
        var log = provider.GetRequiredService<IEventLog>();
        for (var i = 0; i < 100; i++)
        {
            log.Record("{0}", "line " + i);
        }
        log.RecordError("{0}", "failed");
        log.Annotate("{0}", "note");

        var entries = log.GetEntries(500);
        Assert.Equal(100, entries.Count);
        Assert.EndsWith("line 2", entries[0]);
        Assert.EndsWith(StringTable.StringEntry64() + "failed", entries[98]);
        Assert.EndsWith(StringTable.StringEntry65() + "note", Assert.Single(log.GetEntries(1)));
        log.Flush();
        Assert.Empty(log.GetEntries(500));
    }

    [Fact]
    public void ExceptionReporterHandsAnErrorEntryToTheHandlers()
    {
        // The console is switched off so the entries land only in the buffer.
        using var provider = new ServiceCollection()
            .AddLoggingServices(options => options.EnableConsole = false)
            .BuildServiceProvider();
        var reporter = provider.GetRequiredService<IExceptionReporter>();
        var failure = new InvalidOperationException("boom");

        reporter.Report(failure, "saving failed", new Dictionary<string, string> { ["file"] = "a.txt" });
        reporter.Report(failure, "no properties");

        var entries = provider.GetRequiredService<IEventBatch>().Take();
        Assert.Equal(2, entries.Count);
        Assert.Equal(LogLevel.Error, entries[0].Level);
        Assert.Equal("saving failed", entries[0].Message);
        Assert.Same(failure, entries[0].Exception);
        Assert.Equal("a.txt", entries[0].Properties["file"]);
        // A report without properties gets an empty map, not null.
        Assert.Empty(entries[1].Properties);
    }
}
