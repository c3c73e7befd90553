/*
 * Builds and runs the generic host for the hub: a web host configured by Startup, settings
 * extended with prefixed environment variables, and Serilog as the logging backend writing to the
 * console, daily log files, an API sink and, on Windows, the event log. The host can also run as a
 * Windows service.
 */
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Models;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OnPremiseConnectorHub.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace OnPremiseConnectorHub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Blocks until the host shuts down; Build is also where Startup's constructor and
            // ConfigureServices run.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                })
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Variables starting with EC_ONPREMISE_ are added with the prefix stripped, so
                    // EC_ONPREMISE_ProxyIp supplies the ProxyIp key that Startup reads; they are
                    // added after the default sources and so override values from appsettings.
                    config.AddEnvironmentVariables(prefix: "EC_ONPREMISE_");
                })
                .UseSerilog((context, services, configuration) =>
                {
                    // Levels from configuration apply first, then the overrides limit the
                    // HttpClient handler, hosting diagnostics and ExtCore categories to Warning
                    // and above. With writeToProviders false, no events go to other logging
                    // providers, and preserveStaticLogger false lets the built logger become the
                    // static Log.Logger.
                    configuration
                           .ReadFrom.Configuration(context.Configuration)
                           .MinimumLevel.Override("System.Net.Http.HttpClient.Default.ClientHandler",
                               Serilog.Events.LogEventLevel.Warning)
                           .MinimumLevel.Override("System.Net.Http.HttpClient.Default.LogicalHandler",
                               Serilog.Events.LogEventLevel.Warning)
                           .MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics",
                               Serilog.Events.LogEventLevel.Warning)
                           .MinimumLevel.Override("ExtCore", Serilog.Events.LogEventLevel.Warning)
                           .Enrich.FromLogContext()
                           .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level} {SourceContext}] {NewLine}{Message:lj}{NewLine}{Exception}{NewLine}", theme: AnsiConsoleTheme.Code)
                           .WriteTo.Logger(logger => logger.WriteTo
                               .File($"{AppDomain.CurrentDomain.BaseDirectory}\\logs\\system-.log",
                                   outputTemplate:
                                       "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                   fileSizeLimitBytes: 1073741824,
                                   rollingInterval: RollingInterval.Day,
                                   retainedFileCountLimit: 31), LogEventLevel.Verbose)
                           .WriteTo.Logger(logger =>
                           {
                               // ApiLogSink gets every event from Verbose up and is handed the
                               // host's service provider.
                               logger.WriteTo
                                   .Sink(new ApiLogSink(services));
                           }, LogEventLevel.Verbose);

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // manageEventSource true lets Serilog create the event source when it is
                        // missing, which needs the rights to register it.
                        configuration.WriteTo.EventLog("BraroLio on premise hub", manageEventSource: true);
                    }
                }, preserveStaticLogger: false, writeToProviders: false)
                .UseWindowsService();

        }
    }
}
