/*
 * Builds and runs a generic host that can run as a Windows service, with dependency injection, a
 * distributed memory cache, two named HTTP clients and a local file logger. Services are
 * registered in bulk before the clients, and the host runs until it is stopped. Background work
 * such as the certificate task is expected to come from the bulk registration, and it resolves the
 * "CertSvc" client by name.
 */
using CertDeployTool.Libraries.HttpHandler;
using Common;
using Logger.LocalFile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;

namespace CertDeployTool
{
    class Program
    {
        static void Main(string[] args)
        {
            // Runs first, before the host exists, so any change to the working directory is in
            // place when relative files such as certificates.json are read later.
            EnvironmentHelper.ChangeDirectory(args);

            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    services.BatchRegisterServices();

                    services.AddDistributedMemoryCache();

                    // The client with the empty name is what a plain CreateClient() call returns;
                    // it has no extra handler in its pipeline.
                    services
                    .AddHttpClient("", client =>
                    {
                        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
                    })
                    .ConfigurePrimaryHttpMessageHandler(() =>
                    {
                        // With redirects off, a 3xx response comes back to the caller as it is
                        // instead of being followed, and gzip, deflate and brotli bodies are
                        // unpacked transparently.
                        return new HttpClientHandler
                        {
                            AllowAutoRedirect = false,
                            AutomaticDecompression = DecompressionMethods.All
                        };
                    });

                    // A delegating handler must be registered as transient so the factory can
                    // build a fresh instance for each handler chain it creates.
                    services.AddTransient<CertSvcHandler>();
                    services
                    .AddHttpClient("CertSvc", client =>
                    {
                        client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
                    })
                    .ConfigurePrimaryHttpMessageHandler(() =>
                    {
                        return new HttpClientHandler
                        {
                            AllowAutoRedirect = false,
                            AutomaticDecompression = DecompressionMethods.All
                        };
                    })
                    .AddHttpMessageHandler<CertSvcHandler>();
                })
                .ConfigureLogging((hostContext, builder) =>
                {
                    builder.SetMinimumLevel(LogLevel.Information);
                    builder.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
                    // Raising the HttpClient category to Warning drops the per-request Information
                    // entries that the client factory logs for each call.
                    builder.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);
                    builder.AddLocalFileLogger(options => { });
                })
                .Build();

            // Blocks the main thread until the host shuts down.
            host.Run();
        }
    }
}
