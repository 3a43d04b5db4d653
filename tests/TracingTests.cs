/*
 * Tests tracing: span nesting, span ids in sessions and in logged entries, tags, breadcrumbs,
 * event order, root spans, single ending of a span, and the crash reporter's storage directory
 * name.
 */
using App.Logging;
using App.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace App.Tests;

public class TracingTests
{
    [Fact]
    public void SpansTagsAndBreadcrumbsShowInTheSessionAndInLoggedEntries()
    {
        using var provider = new ServiceCollection()
            .AddLoggingServices(options => { options.ReplaceMicrosoftLogger = true; options.EnableConsole = false; })
            .BuildServiceProvider();
        var trace = provider.GetRequiredService<ITraceProvider>();
        var logger = provider.GetRequiredService<ILogger<TracingTests>>();
        trace.SetTag("build", "42");

        string? outerId, innerId;
        using (trace.StartSpan("outer", new Dictionary<string, object> { ["input"] = 1 }))
        {
            outerId = trace.CurrentSession().SpanId;
            using (trace.StartSpan("inner"))
            {
                var session = trace.CurrentSession();
                innerId = session.SpanId;
                // inner is nested in outer, so outer's id is its parent.
                Assert.Equal(outerId, session.ParentSpanId);
                logger.LogInformation("inside");
            }

            // Disposing inner moves the current span back to outer.
            Assert.Equal(outerId, trace.CurrentSession().SpanId);
            provider.GetRequiredService<IBreadcrumbSink>().AddBreadcrumb("clicked");
        }

        var final = trace.CurrentSession();
        Assert.Null(final.SpanId);
        Assert.Equal(trace.CurrentId, final.Id);
        Assert.Equal("42", final.Tags["build"]);
        // outer's inputs are the properties of the first event.
        Assert.Equal(1, final.Events[0].Properties["input"]);
        Assert.Contains(final.Events, item => item.Source == "clicked");
        // Sequence ids already come out ascending: events are stored in the order they were
        // recorded.
        Assert.Equal(final.Events.Select(item => item.SequenceId).Order(), final.Events.Select(item => item.SequenceId));

        var entry = Assert.Single(provider.GetRequiredService<IEventBatch>().Take());
        Assert.Equal(trace.CurrentId, entry.Properties["TraceId"]);
        // The entry was logged inside inner, so it carries inner's id.
        Assert.Equal(innerId, entry.Properties["SpanId"]);
        Assert.IsType<CrashReporter>(provider.GetRequiredService<IFailureRecorder>());
    }

    [Fact]
    public void RootSpanHasNoParentAndASpanEndsOnce()
    {
        var trace = new TraceContext();
        var outer = trace.StartSpan("outer");
        var root = trace.StartRootSpan("root");
        // root has no parent even though outer is open, and it becomes current.
        Assert.Null(trace.CurrentSession().ParentSpanId);

        var failure = new InvalidOperationException("boom");
        root.Fail(failure, new Dictionary<string, object> { ["step"] = 2 });
        // The Close and Dispose calls that follow must add no events.
        var events = trace.CurrentSession().Events.Count;
        root.Close();
        root.Dispose();

        var session = trace.CurrentSession();
        Assert.Equal(events, session.Events.Count);
        // Ending root moves current to root's parent, which is null, so outer is not restored.
        Assert.Null(session.SpanId);
        var failed = session.Events[^1];
        Assert.Equal(2, failed.Properties["step"]);
        Assert.Same(failure, failed.Properties["Exception"]);
        Assert.Equal(Environment.ProcessId, failed.ProcessId);
        // outer is not current any more, so this records an event and leaves current null.
        outer.Dispose();
    }

    [Fact]
    public void StorageDirectoryNameIsTrimmedLoweredAndDashed()
    {
        var directory = CrashReporter.GetStorageDirectory(" My App_v1.2 ");
        // The name is trimmed and lower-cased, and its spaces, underscores and dots become dashes.
        // The result sits under ApplicationData and a table folder.
        Assert.Equal(Path.Combine(StringTable.StringEntry106(), "my-app-v1-2"), Path.GetRelativePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), directory));
    }
}
