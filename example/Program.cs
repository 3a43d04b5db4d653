// Plays the library's caller: logs each command-line argument inside a trace span, adds a
// breadcrumb, and prints what the recent-log buffer then holds.
using App.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var services = new ServiceCollection();
services.AddLogging(builder => builder.AddInformationLogging(options => options.EnableConsole = false));
using var provider = services.BuildServiceProvider();

var logger = provider.GetRequiredService<ILogger<Program>>();
using (provider.GetRequiredService<ITraceProvider>().StartSpan("example"))
{
    foreach (var line in args)
    {
        logger.LogInformation("{Line}", line);
    }
}
provider.GetRequiredService<IBreadcrumbSink>().AddBreadcrumb($"logged {args.Length} lines");

foreach (var entry in provider.GetRequiredService<IEventBatch>().Take())
{
    Console.WriteLine($"{entry.Level} {entry.Category}: {entry.Message} (span {entry.Properties["SpanId"]})");
}
