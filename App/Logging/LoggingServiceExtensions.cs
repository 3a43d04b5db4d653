using App.Formatting;
using App.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace App.Logging {
    /// <summary>
    /// Service registration and convenience extension methods for dependency injection.
    /// </summary>
    public static class LoggingServiceExtensions {
        /// <summary>
        /// Registers logging services with the dependency injection container.
        /// </summary>
        /// <param name="services">Service collection to configure.</param>
        /// <param name="configure">Optional configuration action for logging options.</param>
        /// <returns>The service collection for method chaining.</returns>
        public static IServiceCollection AddLoggingServices(this IServiceCollection services, Action<LoggingOptions>? configure = null) {
            // Options are built once here and captured by the factories below, so later changes to
            // the container cannot alter them; every consumer sees this same instance.
            var options = CreateOptions(configure);
            
            // Register core services
            services.AddSingleton(options);
            services.AddSingleton<IMessageFormatter, MessageFormatter>();
            // The buffer keeps at most 500 recent entries.
            services.AddSingleton<IEventBatch>(_ => new RecentLogBuffer(500));
            
            // Register integration services
            ConfigureFrameworkIntegration(services);
            
            // The event log is capped at 100 entries, separate from the 500-entry buffer above.
            services.AddSingleton<IEventLog>(_ => new InMemoryEventLog(100));
            services.AddSingleton<IErrorLogger, LoggerAdapter>();
            services.AddSingleton<IExceptionReporter, ExceptionReporter>();
            services.AddSingleton<IBreadcrumbSink, BreadcrumbSink>();
            
            // Register main logger
            services.AddSingleton<IEventHandler>(sp => CreateLogger(sp, options));
            
            // This runs last so that Replace overwrites any earlier ILogger<> registration;
            // nothing happens unless ReplaceMicrosoftLogger is set.
            ConfigureILoggerReplacement(services, options);
            
            return services;
        }

        /// <summary>
        /// Configures ILoggingBuilder for the logging infrastructure.
        /// </summary>
        /// <param name="builder">Logging builder to configure.</param>
        /// <param name="configure">Optional configuration action for logging options.</param>
        /// <returns>The ILoggingBuilder for method chaining.</returns>
        public static ILoggingBuilder AddEnrichedLogging(this ILoggingBuilder builder, Action<LoggingOptions>? configure = null) {
            // Clear default logging providers
            builder.ClearProviders();
            
            // Options are created only after ClearProviders, and SetMinimumLevel reads them at
            // once, so the configure action must set MinimumLevel before returning.
            var options = CreateOptions(configure);
            
            // Configure minimum level from options
            builder.SetMinimumLevel(options.MinimumLevel);
            
            // These registrations repeat those in AddLoggingServices; calling both methods on one
            // container adds each singleton twice, and resolving a single service then returns the
            // last one added.
            builder.Services.AddSingleton(options);
            builder.Services.AddSingleton<IMessageFormatter, MessageFormatter>();
            builder.Services.AddSingleton<IEventBatch>(_ => new RecentLogBuffer(500));
            
            // Register integration services
            ConfigureFrameworkIntegration(builder.Services);
            
            builder.Services.AddSingleton<IEventLog>(_ => new InMemoryEventLog(100));
            builder.Services.AddSingleton<IErrorLogger, LoggerAdapter>();
            builder.Services.AddSingleton<IExceptionReporter, ExceptionReporter>();
            builder.Services.AddSingleton<IBreadcrumbSink, BreadcrumbSink>();
            
            // Register main logger
            builder.Services.AddSingleton<IEventHandler>(sp => CreateLogger(sp, options));
            
            ConfigureILoggerReplacement(builder.Services, options);
            
            // Register the logger provider for cross-library logging
            builder.Services.AddSingleton<ILoggerProvider>(sp => {
                // The provider is resolved lazily, so the handler set chosen in CreateLogger
                // follows the options instance registered last.
                var logger = sp.GetRequiredService<IEventHandler>();
                var opts = sp.GetRequiredService<LoggingOptions>();
                var enrichers = sp.GetServices<IPropertySink>();
                // Every ICategoryRegistration in the container is passed in; the provider keeps
                // the last one for each type name.
                var categoryRegistrations = sp.GetServices<ICategoryRegistration>();
                return new EnrichingLoggerProvider(logger, opts, enrichers, categoryRegistrations);
            });

            return builder;
        }

        /// <summary>
        /// Adds debug logging to ILoggingBuilder.
        /// </summary>
        /// <param name="builder">Logging builder to configure.</param>
        /// <param name="configure">Optional configuration action.</param>
        /// <returns>The ILoggingBuilder for method chaining.</returns>
        public static ILoggingBuilder AddDebugLogging(this ILoggingBuilder builder, Action<LoggingOptions>? configure = null) {
            // The preset values are applied first and the caller's action last, so a caller can
            // override any of them, for example MinimumLevel.
            return builder.AddEnrichedLogging(options => {
                options.MinimumLevel = LogLevel.Debug;
                options.EnableMemoryBuffer = false;
                options.IncludeScopes = true;
                options.EnableConsole = true;
                options.EnableDebugOutput = true;
                options.ReplaceMicrosoftLogger = true;
                configure?.Invoke(options);
            });
        }

        /// <summary>
        /// Adds information-level logging to ILoggingBuilder.
        /// </summary>
        /// <param name="builder">Logging builder to configure.</param>
        /// <param name="configure">Optional configuration action.</param>
        /// <returns>The ILoggingBuilder for method chaining.</returns>
        public static ILoggingBuilder AddInformationLogging(this ILoggingBuilder builder, Action<LoggingOptions>? configure = null) {
            // File output and the memory buffer are on here while scopes are off; a caller's
            // action runs afterward and can change any of these.
            return builder.AddEnrichedLogging(options => {
                options.MinimumLevel = LogLevel.Information;
                options.EnableMemoryBuffer = true;
                options.IncludeScopes = false;
                options.EnableConsole = true;
                options.EnableDebugOutput = true;
                options.EnableFile = true;
                configure?.Invoke(options);
            });
        }

        /// <summary>
        /// Adds formatted logging on top of the information-level configuration,
        /// with console and debug output turned off.
        /// </summary>
        /// <param name="builder">Logging builder to configure.</param>
        /// <param name="useJson">Selects Debug as minimum level when set, otherwise Information.</param>
        /// <param name="configure">Optional configuration action.</param>
        /// <returns>The ILoggingBuilder for method chaining.</returns>
        public static ILoggingBuilder AddFormattedLogging(this ILoggingBuilder builder, bool useJson, Action<LoggingOptions>? configure = null) {
            // This layers on the information preset: its action runs inside
            // AddInformationLogging's configure hook, so these settings override the preset and
            // the caller's action overrides both.
            return builder.AddInformationLogging(options => {
                options.ProfileName = StringTable.StringEntry139();
                // useJson only picks the level here: true gives Debug, false gives Information.
                options.MinimumLevel = useJson ? LogLevel.Debug : LogLevel.Information;
                options.EnableConsole = false;
                options.EnableDebugOutput = false;
                configure?.Invoke(options);
            });
        }

        /// <summary>
        /// Creates a standalone logger factory with information-level logging.
        /// Libraries can use this factory to create loggers without DI.
        /// </summary>
        /// <param name="configure">Optional configuration action.</param>
        /// <returns>Configured logger factory</returns>
        public static ILoggerFactory CreateLoggerFactory(Action<LoggingOptions>? configure = null) {
            // The factory owns its own provider and services; disposing it disposes the provider
            // and, through that, the composite handler.
            return LoggerFactory.Create(builder => builder.AddInformationLogging(configure));
        }

        // ===== HELPER METHODS =====

        /// <summary>
        /// Formats an exception with an optional context prefix.
        /// </summary>
        public static string FormatException(Exception exception, string? context = null)
            => string.IsNullOrWhiteSpace(context) ? exception.ToString() : $"{context}{StringTable.StringEntry63()}{exception}";

        /// <summary>
        /// Creates logging configuration options from optional configuration action.
        /// </summary>
        private static LoggingOptions CreateOptions(Action<LoggingOptions>? configure) {
            // With a null action the defaults of LoggingOptions are used unchanged.
            var options = new LoggingOptions();
            configure?.Invoke(options);
            return options;
        }

        /// <summary>
        /// Creates main logger instance with configured dependencies.
        /// </summary>
        private static IEventHandler CreateLogger(IServiceProvider serviceProvider, LoggingOptions opts) {
            var formatter = serviceProvider.GetRequiredService<IMessageFormatter>();
            var handlers = new List<IEventHandler>();
            
            // Handlers are added in a fixed order (console, file, debug, buffer). If every flag is
            // off, the composite is built with an empty list.
            if (opts.EnableConsole) {
                handlers.Add(new ConsoleEventHandler(formatter));
            }

            if (opts.EnableFile) {
                handlers.Add(new FileEventHandler(formatter, opts));
            }

            if (opts.EnableDebugOutput) {
                handlers.Add(new DebugEventHandler(formatter, opts));
            }

            if (opts.EnableMemoryBuffer) {
                // The same IEventBatch singleton is used, so entries written through the logger
                // appear in the buffer that other services read.
                handlers.Add(serviceProvider.GetRequiredService<IEventBatch>());
            }

            return new CompositeEventHandler(handlers);
        }

        /// <summary>
        /// Configures ILogger&lt;T&gt; replacement for Microsoft Logging compatibility.
        /// </summary>
        private static void ConfigureILoggerReplacement(IServiceCollection services, LoggingOptions opts) {
            // Leaving the default ILogger<T> in place keeps standard Microsoft logging behavior
            // when replacement is not requested.
            if (!opts.ReplaceMicrosoftLogger) {
                return;
            }

            // Replace Microsoft Logging ILogger<T> with our implementation
            services.Replace(ServiceDescriptor.Singleton(typeof(ILogger<>), typeof(CategoryLogger<>)));
        }

        /// <summary>
        /// Configures framework integration services.
        /// </summary>
        private static void ConfigureFrameworkIntegration(IServiceCollection services) {
            // A single TraceContext instance backs both interfaces below, so trace state and
            // enrichment properties stay shared.
            services.AddSingleton<TraceContext>();
            services.AddSingleton<ITraceProvider>(sp => sp.GetRequiredService<TraceContext>());
            services.AddSingleton<IPropertySink>(sp => sp.GetRequiredService<TraceContext>());
            services.AddSingleton<ReporterOptions>();
            services.AddSingleton<IFailureRecorder, CrashReporter>();
            services.AddSingleton<ScopeContext>();
        }
    }
}
